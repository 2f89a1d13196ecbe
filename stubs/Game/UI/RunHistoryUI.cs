// Stand-in for the game's RunHistoryUI: only what the plugin calls, reads by name or patches.
public class RunHistoryUI { }
