// Stand-in for the game's MonsterManager: only what the plugin calls, reads by name or patches.
public class MonsterManager { }
