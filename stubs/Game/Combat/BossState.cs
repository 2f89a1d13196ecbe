// Stand-in for the game's BossState: only what the plugin calls, reads by name or patches.
public class BossState { }
