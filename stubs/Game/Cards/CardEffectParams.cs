// Stand-in for the game's CardEffectParams: only what the plugin calls, reads by name or patches.
public class CardEffectParams { }
