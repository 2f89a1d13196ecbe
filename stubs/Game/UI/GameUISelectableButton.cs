// Stand-in for the game's GameUISelectableButton: only what the plugin calls, reads by name or patches.
public class GameUISelectableButton { }
