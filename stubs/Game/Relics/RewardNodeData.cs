// Stand-in for the game's RewardNodeData: only what the plugin calls, reads by name or patches.
public class RewardNodeData { }
