// Stand-in for the game's RandomManager: only what the plugin calls, reads by name or patches.
public static class RandomManager { }
