// Stand-in for the game's CardType: only what the plugin calls, reads by name or patches.
public enum CardType { }
