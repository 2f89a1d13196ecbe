// Stand-in for the game's CardTraitCorruptState: a card trait created by class name.
public class CardTraitCorruptState : CardTraitState
{
}
