// Stand-in for the game's CardType: the kind of a card.
public enum CardType
{
    Invalid,
    Spell,
    Monster,
    Any,
}
