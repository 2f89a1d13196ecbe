// Stand-in for the game's CardEffectAddBattleCard: adds the cards of the effect's pool to a battle pile.
using System.Collections;
using System.Collections.Generic;

public class CardEffectAddBattleCard : CardEffectBase
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        CardManager cardManager = coreGameManagers.GetCardManager();
        var cards = new List<CardData>();
        cardEffectState.GetFilteredCardListFromPool(cardManager?.relicManager, ref cards);
        foreach (CardData card in cards)
        {
            cardManager?.AddNewCardWithSpecialPlacement(card, CardPile.Hand, true, false, 0, 1, null);
        }
        yield break;
    }
}
