// Stand-in for the game's CardEffectState: only what the plugin calls, reads by name or patches.
public class CardEffectState { }
