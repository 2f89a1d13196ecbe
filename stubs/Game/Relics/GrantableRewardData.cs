// Stand-in for the game's GrantableRewardData: only what the plugin calls, reads by name or patches.
public class GrantableRewardData { }
