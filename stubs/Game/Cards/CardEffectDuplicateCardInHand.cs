// Stand-in for the game's CardEffectDuplicateCardInHand: only what the plugin calls, reads by name or patches.
public class CardEffectDuplicateCardInHand { }
