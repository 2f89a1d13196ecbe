// Stand-in for the game's PropDescriptions: only what the plugin calls, reads by name or patches.
public class PropDescriptions { }
