// Stand-in for the game's BaseSaveData: only what the plugin calls, reads by name or patches.
public class BaseSaveData { }
