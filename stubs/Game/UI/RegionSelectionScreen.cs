// Stand-in for the game's RegionSelectionScreen: only what the plugin calls, reads by name or patches.
public class RegionSelectionScreen { }
