// Stand-in for the game's CoreSignals: only what the plugin calls, reads by name or patches.
public static class CoreSignals { }
