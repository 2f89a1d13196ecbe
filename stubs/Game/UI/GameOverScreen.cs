// Stand-in for the game's GameOverScreen: only what the plugin calls, reads by name or patches.
public class GameOverScreen { }
