// Stand-in for the game's StatusEffectState: only what the plugin calls, reads by name or patches.
public class StatusEffectState { }
