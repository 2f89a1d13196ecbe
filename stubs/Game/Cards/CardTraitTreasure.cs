// Stand-in for the game's CardTraitTreasure: only what the plugin calls, reads by name or patches.
public class CardTraitTreasure { }
