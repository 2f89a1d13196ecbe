// Stand-in for the game's WinStreakIncreaseUI: only what the plugin calls, reads by name or patches.
public class WinStreakIncreaseUI { }
