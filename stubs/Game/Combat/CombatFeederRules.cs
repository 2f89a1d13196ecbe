// Stand-in for the game's CombatFeederRules: only what the plugin calls, reads by name or patches.
public static class CombatFeederRules { }
