// Stand-in for the game's ScenarioDifficulty: only what the plugin calls, reads by name or patches.
public enum ScenarioDifficulty { }
