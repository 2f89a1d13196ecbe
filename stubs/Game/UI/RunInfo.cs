// Stand-in for the game's RunInfo: only what the plugin calls, reads by name or patches.
public class RunInfo { }
