// Stand-in for the game's LocalizationUtil: only what the plugin calls, reads by name or patches.
public static class LocalizationUtil { }
