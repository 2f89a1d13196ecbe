// Stand-in for the game's CardTraitExhaustState: the exhaust trait, created by class name.
public class CardTraitExhaustState : CardTraitState
{
}
