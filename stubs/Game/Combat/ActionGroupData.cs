// Stand-in for the game's ActionGroupData: only what the plugin calls, reads by name or patches.
public class ActionGroupData { }
