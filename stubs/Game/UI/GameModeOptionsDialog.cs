// Stand-in for the game's GameModeOptionsDialog: only what the plugin calls, reads by name or patches.
public class GameModeOptionsDialog { }
