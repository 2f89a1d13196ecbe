// Stand-in for the game's CardTraitCopyOnPlay: only what the plugin calls, reads by name or patches.
public class CardTraitCopyOnPlay { }
