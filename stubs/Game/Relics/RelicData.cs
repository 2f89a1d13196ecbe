// Stand-in for the game's RelicData: only what the plugin calls, reads by name or patches.
public class RelicData { }
