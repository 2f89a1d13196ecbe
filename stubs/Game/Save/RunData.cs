// Stand-in for the game's RunData: only what the plugin calls, reads by name or patches.
public class RunData { }
