// Stand-in for the game's SpawnPoint: only what the plugin calls, reads by name or patches.
public class SpawnPoint { }
