// Stand-in for the game's ScreenName: only what the plugin calls, reads by name or patches.
public enum ScreenName { }
