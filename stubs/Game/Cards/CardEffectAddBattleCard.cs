// Stand-in for the game's CardEffectAddBattleCard: only what the plugin calls, reads by name or patches.
public class CardEffectAddBattleCard { }
