// Stand-in for the game's StoryEventPoolData: only what the plugin calls, reads by name or patches.
public class StoryEventPoolData { }
