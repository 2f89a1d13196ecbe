// Stand-in for the game's CardEffectRewardGold: only what the plugin calls, reads by name or patches.
public class CardEffectRewardGold { }
