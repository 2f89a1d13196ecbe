// Stand-in for the game's BattleIntroEnemy: only what the plugin calls, reads by name or patches.
public class BattleIntroEnemy { }
