// Stand-in for the game's DeckScreen: lists the deck's cards for a mode, lets one be selected and confirmed, and reports the choice.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class DeckScreen : MonoBehaviour, IScreen
{
    public enum Mode
    {
        ShowDeck,
        OneShot,
        UpgradeCards,
        RemoveCards,
        ApplyCardUpgrade
    }

    public class Params
    {
        public Mode mode;
        public TargetMode targetMode;
        public bool showCancel;
        public bool ignoreDefaultFilters;
        public bool ignoreUpgradeLimit;
        public bool allowSelectChampion;
        public bool suppressWritingToReplay;
        public CardType? cardTypeFilter;
        public CardState forceExcludeCard;
        public CardUpgradeData cardUpgradeData;
        public GrantableRewardData.Source rewardSource;
        public Func<CardState, bool> filterFunc;
        public string overrideInstructionContent;
    }

    public class CardInfo
    {
        public CardState cardState;
        public CardState cardStateApplied;
        public CardUI cardUI;
        public List<CardUpgradeState> appliedUpgradeStates = new List<CardUpgradeState>();
    }

    public class CardUpgradesToApply
    {
        public List<CardUpgradeData> UpgradeDatas = new List<CardUpgradeData>();
    }

    public ScreenManager screenManager;
    public SaveManager saveManager;
    public CardManager cardManager;
    public TextMeshProUGUI instructionsTitleLabel;
    public TextMeshProUGUI instructionsDescriptionLabel;
    public Params deckParams = new Params();
    public Mode mode;
    public List<CardInfo> cardInfos = new List<CardInfo>();
    public List<int> _selectedIndices = new List<int>();
    public int focusedCardIndex = -1;
    public CardUpgradesToApply cardUpgradesToApply = new CardUpgradesToApply();
    public List<Action<CardState>> cardStateChosenDelegates = new List<Action<CardState>>();

    public void Initialize(ScreenManager screenManager, SaveManager saveManager, CardManager cardManager)
    {
        this.screenManager = screenManager;
        this.saveManager = saveManager;
        this.cardManager = cardManager;
    }

    public void Setup(Params deckParams)
    {
        this.deckParams = deckParams ?? new Params();
        mode = this.deckParams.mode;
        cardStateChosenDelegates.Clear();
        _selectedIndices.Clear();
        focusedCardIndex = -1;
        cardUpgradesToApply = new CardUpgradesToApply();
        if (this.deckParams.cardUpgradeData != null)
        {
            cardUpgradesToApply.UpgradeDatas.Add(this.deckParams.cardUpgradeData);
        }
        cardInfos.Clear();
        foreach (CardState card in CollectCardsForMode())
        {
            cardInfos.Add(new CardInfo { cardState = card });
        }
        if (instructionsDescriptionLabel != null)
        {
            instructionsDescriptionLabel.text = this.deckParams.overrideInstructionContent ?? string.Empty;
        }
    }

    public void AddDeckScreenCardStateChosenDelegate(Action<CardState> chosenDelegate)
    {
        if (chosenDelegate != null)
        {
            cardStateChosenDelegates.Add(chosenDelegate);
        }
    }

    public bool ModeIsCombatCardPile()
    {
        return mode == Mode.OneShot && saveManager != null && saveManager.IsInBattle();
    }

    public List<CardState> CollectCardsForMode()
    {
        List<CardState> source = ModeIsCombatCardPile() && cardManager != null ? cardManager.GetHand() : saveManager?.GetDeckState();
        List<CardState> cards = new List<CardState>();
        if (source == null)
        {
            return cards;
        }
        foreach (CardState card in source)
        {
            if (card == null || ReferenceEquals(card, deckParams.forceExcludeCard))
            {
                continue;
            }
            if (deckParams.cardTypeFilter.HasValue && card.GetCardType() != deckParams.cardTypeFilter.Value)
            {
                continue;
            }
            if (deckParams.filterFunc != null && deckParams.filterFunc(card))
            {
                continue;
            }
            if (!deckParams.allowSelectChampion && (mode == Mode.UpgradeCards || mode == Mode.ApplyCardUpgrade) && card.IsChampionCard())
            {
                continue;
            }
            cards.Add(card);
        }
        return cards;
    }

    public void HandleCardFocusInput(int focusedIndex)
    {
        focusedCardIndex = focusedIndex;
    }

    public void SelectCard(int index)
    {
        _selectedIndices.Clear();
        if (index >= 0 && index < cardInfos.Count)
        {
            _selectedIndices.Add(index);
        }
        UpdateSelected();
    }

    public void UpdateSelected()
    {
        for (int i = 0; i < cardInfos.Count; i++)
        {
            if (!_selectedIndices.Contains(i))
            {
                cardInfos[i].cardStateApplied = null;
                ApplyStateToCardUI(i, new List<CardUpgradeState>());
            }
        }
    }

    private void ApplyStateToCardUI(int index, List<CardUpgradeState> upgradeStates)
    {
        if (index < 0 || index >= cardInfos.Count)
        {
            return;
        }
        CardInfo info = cardInfos[index];
        info.appliedUpgradeStates = upgradeStates ?? new List<CardUpgradeState>();
        if (info.cardUI != null)
        {
            info.cardUI.UpdateTextContent(info.cardStateApplied ?? info.cardState, null, false);
        }
    }

    public void ConfirmSelectedCard()
    {
        if (_selectedIndices.Count == 0 || _selectedIndices[0] < 0 || _selectedIndices[0] >= cardInfos.Count)
        {
            return;
        }
        CardState card = cardInfos[_selectedIndices[0]].cardState;
        if (card == null || card.CurrentDisabledReason != CardState.UpgradeDisabledReason.None)
        {
            return;
        }
        if (mode == Mode.ApplyCardUpgrade || mode == Mode.UpgradeCards)
        {
            foreach (CardUpgradeData upgradeData in cardUpgradesToApply.UpgradeDatas)
            {
                CardUpgradeState upgradeState = new CardUpgradeState();
                upgradeState.Setup(upgradeData, false, false);
                card.ApplyPermanentUpgrade(upgradeState, saveManager);
            }
        }
        foreach (Action<CardState> chosen in new List<Action<CardState>>(cardStateChosenDelegates))
        {
            chosen(card);
        }
        Close();
    }

    public void Close() => ScreenManager.Hide(screenManager, this);

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
