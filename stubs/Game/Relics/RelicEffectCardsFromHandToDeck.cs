// Stand-in for the game's RelicEffectCardsFromHandToDeck: a relic effect returning cards from hand to the deck; created by class name.
public class RelicEffectCardsFromHandToDeck : RelicEffectBase
{
}
