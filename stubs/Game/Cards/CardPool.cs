// Stand-in for the game's CardPool: only what the plugin calls, reads by name or patches.
public class CardPool { }
