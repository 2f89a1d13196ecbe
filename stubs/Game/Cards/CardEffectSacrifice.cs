// Stand-in for the game's CardEffectSacrifice: only what the plugin calls, reads by name or patches.
public class CardEffectSacrifice { }
