// Stand-in for the game's FilterToolbar: only what the plugin calls, reads by name or patches.
public class FilterToolbar { }
