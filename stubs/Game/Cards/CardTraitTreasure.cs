// Stand-in for the game's CardTraitTreasure: a card trait created by class name.
public class CardTraitTreasure : CardTraitState
{
}
