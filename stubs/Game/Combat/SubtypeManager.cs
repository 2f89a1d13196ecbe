// Stand-in for the game's SubtypeManager: only what the plugin calls, reads by name or patches.
public static class SubtypeManager { }
