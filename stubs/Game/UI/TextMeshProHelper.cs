// Stand-in for the game's TextMeshProHelper: only what the plugin calls, reads by name or patches.
public static class TextMeshProHelper { }
