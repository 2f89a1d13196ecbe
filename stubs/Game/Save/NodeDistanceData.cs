// Stand-in for the game's NodeDistanceData: only what the plugin calls, reads by name or patches.
public class NodeDistanceData { }
