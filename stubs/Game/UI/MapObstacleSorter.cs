// Stand-in for the game's MapObstacleSorter: only what the plugin calls, reads by name or patches.
public class MapObstacleSorter { }
