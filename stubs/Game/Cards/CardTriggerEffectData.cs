// Stand-in for the game's CardTriggerEffectData: a card trigger and the effects it fires.
using System.Collections.Generic;

public class CardTriggerEffectData
{
    public CardTriggerType trigger;
    public string descriptionKey;
    public List<CardEffectData> cardEffects = new List<CardEffectData>();

    public List<CardEffectData> GetCardEffects() => cardEffects;
}
