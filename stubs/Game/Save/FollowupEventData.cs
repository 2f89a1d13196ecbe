// Stand-in for the game's FollowupEventData: only what the plugin calls, reads by name or patches.
public class FollowupEventData { }
