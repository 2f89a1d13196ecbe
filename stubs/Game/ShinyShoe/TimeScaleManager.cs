// Stand-in for the game's TimeScaleManager: only what the plugin calls, reads by name or patches.
public class TimeScaleManager { }
