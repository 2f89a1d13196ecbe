// Stand-in for the game's MinimapNodeMarker: only what the plugin calls, reads by name or patches.
public class MinimapNodeMarker { }
