// Stand-in for the game's PoolRewardData: only what the plugin calls, reads by name or patches.
public class PoolRewardData { }
