// Stand-in for the game's RelicEffectData: one effect of a relic, named by its effect class and parameters.
using System.Collections.Generic;

public class RelicEffectData
{
    public string relicEffectClassName;
    public Team.Type paramSourceTeam;
    public string paramCharacterSubtype;
    public CardType paramCardType;
    public CharacterTriggerData.Trigger paramTrigger;
    public bool paramBool;
    public int paramInt;
    public int paramInt2;
    public int paramInt3;
    public int paramMinInt;
    public int paramMaxInt;
    public float paramFloat;
    public int relicScalingCount;
    public StatusEffectStackData[] paramStatusEffects = new StatusEffectStackData[0];
    public CardUpgradeData paramCardUpgradeData;
    public List<CardEffectData> paramCardEffects = new List<CardEffectData>();
    public List<CharacterData> paramCharacters = new List<CharacterData>();
    public List<RelicEffectCondition> effectConditions = new List<RelicEffectCondition>();
    public List<CharacterTriggerData> triggers = new List<CharacterTriggerData>();

    public string GetEffectClassName() => relicEffectClassName;
    public string GetEffectClassOrStateName() => relicEffectClassName;
    public Team.Type GetParamSourceTeam() => paramSourceTeam;
    public string GetParamCharacterSubtype() => paramCharacterSubtype;
    public CardType GetParamCardType() => paramCardType;
    public CharacterTriggerData.Trigger GetParamTrigger() => paramTrigger;
    public bool GetParamBool() => paramBool;
    public int GetParamInt() => paramInt;
    public float GetParamFloat() => paramFloat;
    public StatusEffectStackData[] GetParamStatusEffects() => paramStatusEffects;
    public CardUpgradeData GetParamCardUpgradeData() => paramCardUpgradeData;
    public List<CardEffectData> GetParamCardEffectData() => paramCardEffects;
    public List<CharacterData> GetParamCharacters() => paramCharacters;
    public List<RelicEffectCondition> GetEffectConditions() => effectConditions;
    public List<CharacterTriggerData> GetTriggers() => triggers;
}
