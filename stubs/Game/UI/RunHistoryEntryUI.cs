// Stand-in for the game's RunHistoryEntryUI: only what the plugin calls, reads by name or patches.
public class RunHistoryEntryUI { }
