// Stand-in for the game's SubtypeData: only what the plugin calls, reads by name or patches.
public class SubtypeData { }
