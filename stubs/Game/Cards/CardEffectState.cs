// Stand-in for the game's CardEffectState: one effect of a card at runtime, made from a CardEffectData.
using System;
using System.Collections.Generic;

public class CardEffectState
{
    public CardEffectData sourceCardEffectData;
    public CardState parentCardState;
    public CardEffectBase cardEffect;
    public TargetMode targetMode;
    public Team.Type targetTeamType;
    public bool targetIgnoreBosses;
    public string targetCharacterSubtype;
    public List<string> targetCharacterExcludedSubtypes = new List<string>();
    public List<string> targetModeStatusEffectsFilter = new List<string>();
    public List<string> targetModeStatusEffectsExcludedFilter = new List<string>();
    public int targetModeHealthFilter;

    public SaveManager SaveManager { get; set; }

    public void Setup(CardEffectData cardEffectData, CardState parentCardState, SaveManager saveManager)
    {
        Setup(cardEffectData, cardEffectData?.GetTargetTeamType() ?? default, saveManager);
        this.parentCardState = parentCardState;
    }

    public void Setup(CardEffectData cardEffectData, Team.Type targetTeamType, SaveManager saveManager)
    {
        sourceCardEffectData = cardEffectData;
        SaveManager = saveManager;
        targetMode = cardEffectData?.GetTargetMode() ?? default;
        this.targetTeamType = targetTeamType;
        targetIgnoreBosses = cardEffectData?.GetTargetIgnoreBosses() ?? false;
        cardEffect = CreateEffect(cardEffectData?.GetEffectStateType());
    }

    private static CardEffectBase CreateEffect(Type type)
    {
        if (type == null || !typeof(CardEffectBase).IsAssignableFrom(type))
        {
            return null;
        }
        return (CardEffectBase)Activator.CreateInstance(type);
    }

    public CardEffectData GetSourceCardEffectData() => sourceCardEffectData;
    public CardState GetParentCardState() => parentCardState;
    public CardEffectBase GetCardEffect() => cardEffect;
    public TargetMode GetTargetMode() => targetMode;
    public Team.Type GetTargetTeamType() => targetTeamType;
    public bool GetTargetIgnoreBosses() => targetIgnoreBosses;
    public int GetParamInt() => sourceCardEffectData?.GetParamInt() ?? 0;
    public int GetUnmodifiedParamInt() => sourceCardEffectData?.GetParamInt() ?? 0;
    public int GetAdditionalParamInt() => sourceCardEffectData?.GetAdditionalParamInt() ?? 0;
    public bool GetParamBool() => sourceCardEffectData?.GetParamBool() ?? false;
    public CardData GetParamCardData() => sourceCardEffectData?.GetParamCardData();
    public CardPool GetParamCardPool() => sourceCardEffectData?.GetParamCardPool();
    public CardUpgradeData GetParamCardUpgradeData() => sourceCardEffectData?.GetParamCardUpgradeData();
    public CharacterData GetParamCharacterData() => sourceCardEffectData?.GetParamCharacterData();
    public StatusEffectStackData[] GetParamStatusEffects() => sourceCardEffectData?.GetParamStatusEffects();

    public void SetTargetMode(TargetMode targetMode)
    {
        this.targetMode = targetMode;
    }

    public void SetTargetTeamType(Team.Type targetTeamType)
    {
        this.targetTeamType = targetTeamType;
    }

    public void SetTargetIgnoreBosses(bool targetIgnoreBosses)
    {
        this.targetIgnoreBosses = targetIgnoreBosses;
    }

    public void GetFilteredCardListFromPool(RelicManager relicManager, ref List<CardData> toProcessCards)
    {
        if (toProcessCards == null)
        {
            toProcessCards = new List<CardData>();
        }
        toProcessCards.Clear();
        CardPool pool = GetParamCardPool();
        if (pool == null)
        {
            return;
        }
        for (int i = 0; i < pool.GetNumCards(); i++)
        {
            CardData card = pool.GetCardAtIndex(i);
            if (card != null)
            {
                toProcessCards.Add(card);
            }
        }
    }
}
