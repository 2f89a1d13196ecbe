// Stand-in for the game's GameObjectUtil: only what the plugin calls, reads by name or patches.
public static class GameObjectUtil { }
