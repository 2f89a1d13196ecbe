// Stand-in for the game's CardTraitAddCardUpgradeOnMoonPhase: a card trait created by class name.
public class CardTraitAddCardUpgradeOnMoonPhase : CardTraitState
{
}
