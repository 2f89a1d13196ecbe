// Stand-in for the game's MinimapBattleNode: only what the plugin calls, reads by name or patches.
public class MinimapBattleNode { }
