// Stand-in for the game's CardFrameUI: only what the plugin calls, reads by name or patches.
public class CardFrameUI { }
