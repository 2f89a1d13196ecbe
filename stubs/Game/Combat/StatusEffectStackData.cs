// Stand-in for the game's StatusEffectStackData: only what the plugin calls, reads by name or patches.
public class StatusEffectStackData { }
