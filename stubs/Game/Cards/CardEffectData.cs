// Stand-in for the game's CardEffectData: one effect of a card or trigger; its fields are read and set by name.
using System;
using System.Reflection;

public class CardEffectData
{
    public string effectStateName;
    public TargetMode targetMode;
    public Team.Type targetTeamType;
    public int paramInt;
    public int additionalParamInt;
    public int additionalParamInt1;
    public int paramMinInt;
    public int paramMaxInt;
    public bool useIntRange;
    public float paramFloat;
    public float paramMultiplier;
    public bool paramBool;
    public bool paramBool2;
    public CardType paramCardType;
    public StatusEffectStackData[] paramStatusEffects = new StatusEffectStackData[0];
    public CharacterData paramCharacterData;
    public CardData paramCardData;
    public CardUpgradeData paramCardUpgradeData;
    public CardPool paramCardPool;
    public bool shouldFailToCastIfTestFails;
    public bool shouldCancelSubsequentEffectsIfTestFails;
    public bool targetIgnoreBosses;

    public CardEffectData()
    {
    }

    public CardEffectData(string effectStateName, CharacterData paramCharacterData, Team.Type targetTeamType, StatusEffectStackData paramStatusEffect = null)
    {
        this.effectStateName = effectStateName;
        this.paramCharacterData = paramCharacterData;
        this.targetTeamType = targetTeamType;
        if (paramStatusEffect != null)
        {
            paramStatusEffects = new[] { paramStatusEffect };
        }
    }

    public string GetEffectStateName() => effectStateName;

    public Type GetEffectStateType()
    {
        if (string.IsNullOrEmpty(effectStateName))
        {
            return null;
        }
        return GameClassNames.Find(effectStateName);
    }

    public TargetMode GetTargetMode() => targetMode;
    public Team.Type GetTargetTeamType() => targetTeamType;
    public int GetParamInt() => paramInt;
    public int GetAdditionalParamInt() => additionalParamInt;
    public bool GetUseIntRange() => useIntRange;
    public bool GetParamBool() => paramBool;
    public bool GetParamBool2() => paramBool2;
    public CardType GetParamCardType() => paramCardType;
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
    public StatusEffectStackData[] GetParamStatusEffectStackData() => paramStatusEffects;
    public CharacterData GetParamCharacterData() => paramCharacterData;
    public CardData GetParamCardData() => paramCardData;
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;
    public CardPool GetParamCardPool() => paramCardPool;
    public bool GetShouldFailToCastIfTestFails() => shouldFailToCastIfTestFails;
    public bool GetShouldCancelSubsequentEffectsIfTestFails() => shouldCancelSubsequentEffectsIfTestFails;
    public bool GetTargetIgnoreBosses() => targetIgnoreBosses;

    public void Cheat_SetTargetMode(TargetMode targetMode)
    {
        this.targetMode = targetMode;
    }
}
