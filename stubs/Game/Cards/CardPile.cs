// Stand-in for the game's CardPile: the piles a card can be put in.
public enum CardPile
{
    Deck,
    Hand,
    Discard,
}
