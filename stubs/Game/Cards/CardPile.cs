// Stand-in for the game's CardPile: only what the plugin calls, reads by name or patches.
public enum CardPile { }
