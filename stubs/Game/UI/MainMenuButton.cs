// Stand-in for the game's MainMenuButton: only what the plugin calls, reads by name or patches.
public class MainMenuButton { }
