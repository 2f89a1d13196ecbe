// Stand-in for the game's MapDisplayData: only what the plugin calls, reads by name or patches.
public class MapDisplayData { }
