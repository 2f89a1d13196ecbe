// Stand-in for the game's GoldUI: only what the plugin calls, reads by name or patches.
public class GoldUI { }
