// Stand-in for the game's CardEffectsMaterial: only what the plugin calls, reads by name or patches.
public class CardEffectsMaterial { }
