// Stand-in for the game's RelicState: only what the plugin calls, reads by name or patches.
public class RelicState { }
