// Stand-in for the game's CardEffectLocalizationContext: the card a description's placeholders are read from.
public class CardEffectLocalizationContext
{
    public CardState cardState;
    public CardState parent;

    public CardEffectLocalizationContext(CardState cardState, CardState parent = null)
    {
        this.cardState = cardState;
        this.parent = parent;
    }
}
