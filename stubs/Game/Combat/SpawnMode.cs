// Stand-in for the game's SpawnMode: only what the plugin calls, reads by name or patches.
public enum SpawnMode { }
