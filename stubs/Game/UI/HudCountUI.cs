// Stand-in for the game's HudCountUI: only what the plugin calls, reads by name or patches.
public class HudCountUI { }
