// Stand-in for the game's RngId: only what the plugin calls, reads by name or patches.
public enum RngId { }
