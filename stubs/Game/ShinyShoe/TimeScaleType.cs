// Stand-in for the game's TimeScaleType: only what the plugin calls, reads by name or patches.
public enum TimeScaleType { }
