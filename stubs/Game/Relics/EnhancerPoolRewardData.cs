// Stand-in for the game's EnhancerPoolRewardData: only what the plugin calls, reads by name or patches.
public class EnhancerPoolRewardData { }
