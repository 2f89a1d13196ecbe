// Stand-in for the game's CardTargetMode: only what the plugin calls, reads by name or patches.
public enum CardTargetMode { }
