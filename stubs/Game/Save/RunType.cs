// Stand-in for the game's RunType: only what the plugin calls, reads by name or patches.
public enum RunType { }
