// Stand-in for the game's RelicDraftRewardData: only what the plugin calls, reads by name or patches.
public class RelicDraftRewardData { }
