// Stand-in for the game's GameUISelectableWithNavigation: only what the plugin calls, reads by name or patches.
public class GameUISelectableWithNavigation { }
