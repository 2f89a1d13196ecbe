// Stand-in for the game's WinStreakUI: only what the plugin calls, reads by name or patches.
public class WinStreakUI { }
