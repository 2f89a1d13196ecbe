// Stand-in for the game's CardTraitData: only what the plugin calls, reads by name or patches.
public class CardTraitData { }
