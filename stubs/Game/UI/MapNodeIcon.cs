// Stand-in for the game's MapNodeIcon: only what the plugin calls, reads by name or patches.
public class MapNodeIcon { }
