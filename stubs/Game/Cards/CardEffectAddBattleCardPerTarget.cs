// Stand-in for the game's CardEffectAddBattleCardPerTarget: only what the plugin calls, reads by name or patches.
public class CardEffectAddBattleCardPerTarget { }
