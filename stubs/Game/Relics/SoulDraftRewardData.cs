// Stand-in for the game's SoulDraftRewardData: only what the plugin calls, reads by name or patches.
public class SoulDraftRewardData { }
