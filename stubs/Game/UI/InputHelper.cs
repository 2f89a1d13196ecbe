// Stand-in for the game's InputHelper: only what the plugin calls, reads by name or patches.
public static class InputHelper { }
