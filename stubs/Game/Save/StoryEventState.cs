// Stand-in for the game's StoryEventState: only what the plugin calls, reads by name or patches.
public class StoryEventState { }
