// Stand-in for the game's RegionMutatorRewardData: only what the plugin calls, reads by name or patches.
public class RegionMutatorRewardData { }
