// Stand-in for the game's MinimapScreen: only what the plugin calls, reads by name or patches.
public class MinimapScreen { }
