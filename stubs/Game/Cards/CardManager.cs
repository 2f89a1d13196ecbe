// Stand-in for the game's CardManager: the battle's card piles (draw, hand, discard) and card upgrading.
using System.Collections;
using System.Collections.Generic;

public class CardManager
{
    public class AddCardUpgradingInfo
    {
        public List<CardUpgradeData> upgradeDatas = new List<CardUpgradeData>();
        public bool tempCardUpgrade;
        public CardState upgradingCardSource;
        public CardState copyModifiersFromCard;
    }

    public RelicManager relicManager;
    public SaveManager saveManager;
    public HandUI handUI;
    public List<CardState> drawPile = new List<CardState>();
    public List<CardState> handCards = new List<CardState>();
    public List<CardState> discardPile = new List<CardState>();
    public int deploymentPhaseHandSize;
    public bool isAddingCardsToHand;

    public List<CardState> GetHand() => handCards;

    public int DrawCards(int numCards, List<CardState> drawnCards, CardType cardTypeFilter, int costFilter)
    {
        int drawn = 0;
        isAddingCardsToHand = true;
        for (int i = 0; i < drawPile.Count && drawn < numCards;)
        {
            CardState card = drawPile[i];
            bool typeMatches = cardTypeFilter == CardType.Invalid || card.GetCardType() == cardTypeFilter;
            bool costMatches = costFilter < 0 || card.GetCostWithoutTraits(true) == costFilter;
            if (!typeMatches || !costMatches)
            {
                i++;
                continue;
            }
            drawPile.RemoveAt(i);
            handCards.Add(card);
            drawnCards?.Add(card);
            drawn++;
        }
        isAddingCardsToHand = false;
        return drawn;
    }

    public void DrawDeploymentPhaseHand()
    {
        DrawCards(deploymentPhaseHandSize, null, CardType.Invalid, -1);
    }

    public List<CardState> AddNewCardWithSpecialPlacement(CardData cardData, CardPile pile, bool applyRelicModifiers, bool permanent, int insertIndex, int count, AddCardUpgradingInfo addCardUpgradingInfo)
    {
        var added = new List<CardState>();
        for (int i = 0; i < count; i++)
        {
            var card = new CardState(cardData, saveManager, true, false);
            ProcessAddCardUpgrades(addCardUpgradingInfo, card);
            List<CardState> target = pile == CardPile.Hand ? handCards : pile == CardPile.Discard ? discardPile : drawPile;
            target.Insert(System.Math.Min(System.Math.Max(insertIndex, 0), target.Count), card);
            added.Add(card);
        }
        return added;
    }

    public void ProcessAddCardUpgrades(AddCardUpgradingInfo addCardUpgradingInfo, CardState addToCardState)
    {
        if (addCardUpgradingInfo == null || addToCardState == null)
        {
            return;
        }
        CardState copySource = addCardUpgradingInfo.copyModifiersFromCard;
        if (copySource != null)
        {
            addToCardState.GetCardStateModifiers().CopyFrom(copySource.GetCardStateModifiers());
            addToCardState.GetTemporaryCardStateModifiers().CopyFrom(copySource.GetTemporaryCardStateModifiers());
        }
        foreach (CardUpgradeData upgradeData in addCardUpgradingInfo.upgradeDatas)
        {
            if (upgradeData == null)
            {
                continue;
            }
            var upgrade = new CardUpgradeState();
            upgrade.Setup(upgradeData, addCardUpgradingInfo.tempCardUpgrade, false);
            CardStateModifiers modifiers = addCardUpgradingInfo.tempCardUpgrade
                ? addToCardState.GetTemporaryCardStateModifiers()
                : addToCardState.GetCardStateModifiers();
            modifiers.AddUpgrade(upgrade, relicManager);
        }
        addToCardState.SetupTraits(saveManager);
        if (copySource != null)
        {
            addToCardState.SetupMergeCards(saveManager);
        }
        addToCardState.UpdateDamageText();
        addToCardState.UpdateCardBodyText(saveManager);
    }

    public void AddTemporaryTraitToCard(CardState card, CardTraitData traitData, bool updateText, bool fromRelic, bool allowDuplicates)
    {
        card.AddTraitInternal(traitData, true);
        if (updateText)
        {
            card.UpdateCardBodyText(saveManager);
        }
    }

    public static CardState GetUpgradedCardState(CardData cardData, CardState sourceCardState, CardUpgradeState upgradeState, SaveManager saveManager, AllGameData allGameData, bool forcePurified)
    {
        var result = new CardState(cardData, saveManager, false, true);
        result.CopyPermanentUpgrades(sourceCardState.GetCardStateModifiers(), allGameData, saveManager, null);
        result.CopyTemporaryUpgrades(sourceCardState.GetTemporaryCardStateModifiers(), allGameData, saveManager, null);
        result.IsPurified = forcePurified || sourceCardState.IsPurified;
        if (upgradeState != null)
        {
            result.ApplyPermanentUpgrade(upgradeState, saveManager);
        }
        return result;
    }

    public bool IsBannerCard(CardState card)
    {
        List<SubtypeData> subtypes = card?.GetSpawnCharacterData()?.GetSubtypes();
        return subtypes != null && subtypes.Exists(subtype => subtype.Key == "SubtypesData_BannerUnit");
    }

    public bool DoesCardStatePassSubtypeCheck(CardState cardState, SubtypeData subtype)
    {
        if (subtype == null || subtype.IsNone)
        {
            return true;
        }
        List<SubtypeData> subtypes = cardState?.GetSpawnCharacterData()?.GetSubtypes();
        return subtypes != null && subtypes.Exists(item => item.Key == subtype.Key);
    }

    public IEnumerator SelectCardFromHand(HandSelectionUI.Params parameters)
    {
        if (handUI == null)
        {
            yield break;
        }
        handUI.ShowHandSelection(parameters);
        while (handUI.selectionOpen && handUI.currentSelection == parameters)
        {
            yield return null;
        }
    }
}
