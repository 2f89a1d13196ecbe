// Stand-in for the game's CardEffectAddBattleCardPerTarget: adds the cards of the effect's pool once per target.
using System.Collections;
using System.Collections.Generic;

public class CardEffectAddBattleCardPerTarget : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        var cards = new List<CardData>();
        cardEffectState.GetFilteredCardListFromPool(cardManager?.relicManager, ref cards);
        foreach (CharacterState target in cardEffectParams.targets)
        {
            foreach (CardData card in cards)
            {
                cardManager?.AddNewCardWithSpecialPlacement(card, CardPile.Hand, true, false, 0, 1, null);
            }
        }
        yield break;
    }
}
