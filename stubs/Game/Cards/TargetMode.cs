// Stand-in for the game's TargetMode: only what the plugin calls, reads by name or patches.
public enum TargetMode { }
