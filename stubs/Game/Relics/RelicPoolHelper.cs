// Stand-in for the game's RelicPoolHelper: only what the plugin calls, reads by name or patches.
public static class RelicPoolHelper { }
