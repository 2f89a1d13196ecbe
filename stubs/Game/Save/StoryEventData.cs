// Stand-in for the game's StoryEventData: only what the plugin calls, reads by name or patches.
public class StoryEventData { }
