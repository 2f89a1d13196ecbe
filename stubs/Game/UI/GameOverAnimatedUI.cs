// Stand-in for the game's GameOverAnimatedUI: only what the plugin calls, reads by name or patches.
public class GameOverAnimatedUI { }
