// Stand-in for the game's CardTraitCorruptState: only what the plugin calls, reads by name or patches.
public class CardTraitCorruptState { }
