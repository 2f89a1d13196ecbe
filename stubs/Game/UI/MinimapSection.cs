// Stand-in for the game's MinimapSection: only what the plugin calls, reads by name or patches.
public class MinimapSection { }
