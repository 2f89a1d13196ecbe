// Stand-in for the game's CollectableRelicData: only what the plugin calls, reads by name or patches.
public class CollectableRelicData { }
