// Stand-in for the game's WinStreak: only what the plugin calls, reads by name or patches.
public class WinStreak { }
