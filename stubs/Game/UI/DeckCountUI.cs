// Stand-in for the game's DeckCountUI: only what the plugin calls, reads by name or patches.
public class DeckCountUI { }
