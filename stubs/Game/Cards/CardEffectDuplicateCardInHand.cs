// Stand-in for the game's CardEffectDuplicateCardInHand: lets the player pick a hand card and adds a copy of it to the hand.
using System.Collections;

public class CardEffectDuplicateCardInHand : CardEffectBase, ICardEffectUiDialog
{
    public override IEnumerator ApplyEffect(CardEffectState cardEffectState, CardEffectParams cardEffectParams, ICoreGameManagers coreGameManagers, ISystemManagers sysManagers)
    {
        var parameters = new HandSelectionUI.Params
        {
            cardChosenCallback = DuplicateCard,
        };
        yield return coreGameManagers.GetCardManager().SelectCardFromHand(parameters);
    }

    private static IEnumerator DuplicateCard(CardState card, CardManager cardManager)
    {
        var info = new CardManager.AddCardUpgradingInfo { upgradingCardSource = card };
        foreach (CardUpgradeState upgrade in card.GetCardStateModifiers().GetCardUpgrades())
        {
            if (upgrade.GetCardUpgradeData() != null)
            {
                info.upgradeDatas.Add(upgrade.GetCardUpgradeData());
            }
        }
        cardManager.AddNewCardWithSpecialPlacement(card.GetCardData(), CardPile.Hand, true, false, cardManager.GetHand().Count, 1, info);
        yield break;
    }
}
