// Stand-in for the game's SearchFilterUI: only what the plugin calls, reads by name or patches.
public class SearchFilterUI { }
