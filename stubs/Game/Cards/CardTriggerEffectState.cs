// Stand-in for the game's CardTriggerEffectState: a card's trigger at runtime, wrapping its CardTriggerEffectData.
public class CardTriggerEffectState
{
    public CardTriggerEffectData cardTriggerEffectData;

    public CardTriggerEffectState()
    {
    }

    public CardTriggerEffectState(CardTriggerEffectData cardTriggerEffectData)
    {
        this.cardTriggerEffectData = cardTriggerEffectData;
    }

    public CardTriggerEffectData GetCardTriggerEffectData() => cardTriggerEffectData;
}
