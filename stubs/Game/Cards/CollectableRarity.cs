// Stand-in for the game's CollectableRarity: only what the plugin calls, reads by name or patches.
public enum CollectableRarity { }
