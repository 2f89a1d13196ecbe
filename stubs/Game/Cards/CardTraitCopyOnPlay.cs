// Stand-in for the game's CardTraitCopyOnPlay: a card trait created by class name.
public class CardTraitCopyOnPlay : CardTraitState
{
}
