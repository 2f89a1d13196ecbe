// Stand-in for the game's UndoMode: only what the plugin calls, reads by name or patches.
public enum UndoMode { }
