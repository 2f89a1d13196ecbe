// Stand-in for the game's RelicManager: runs the effects of the relic states registered on it.
using System;
using System.Collections;
using System.Collections.Generic;

public class RelicManager
{
    public SaveManager saveManager;
    public CardStatistics cardStatistics;
    public CardManager cardManager;
    public ICoreGameManagers coreGameManagers;
    public List<RelicState> relicStates = new List<RelicState>();

    public IEnumerator CharacterAdded(CharacterState character, CardState fromCard, bool onlyCovenants)
    {
        foreach (RelicState relicState in relicStates.ToArray())
        {
            if (relicState == null || (onlyCovenants && !(relicState is CovenantState))) continue;
            foreach (RelicEffectBase effect in relicState.GetRelicEffects().ToArray())
                yield return effect.OnCharacterAdded(character, fromCard, coreGameManagers);
        }
    }

    public CharacterStatAdjustment GetEnemyStatAdjustmentsFromAllRelics(CharacterData characterData)
    {
        var result = new CharacterStatAdjustment();
        foreach (RelicEffectBase effect in AllEffects())
        {
            if (effect is RelicEffectModifyCharacterAttackDamage attack) result.Add(attack.GetStatAdjustment(characterData, Team.Type.Heroes));
            else if (effect is RelicEffectModifyCharacterMaxHealth health) result.Add(health.GetStatAdjustment(characterData, Team.Type.Heroes));
            else if (effect is RelicEffectModifyCharacterAttackOrHealthPercentage percentage) result.Add(percentage.GetStatAdjustment(characterData, Team.Type.Heroes));
        }
        return result;
    }

    public CharacterStatusEffectAdjustments GetEnemyStatusEffectAdjustmentsFromAllRelics(CharacterData characterData, StatusEffectManager statusEffectManager)
    {
        var result = new CharacterStatusEffectAdjustments();
        foreach (RelicEffectBase effect in AllEffects())
            if (effect is RelicEffectScaleStatusApplicationsOnSpawn scale) scale.GetStatusEffectAdjustments(characterData, Team.Type.Heroes, result);
        return result;
    }

    public void ApplyCardStateModifiers(CardState cardState, bool isPreview)
    {
        if (cardState == null) return;
        foreach (ICardModifierRelicEffect effect in GetRelicEffects(new List<ICardModifierRelicEffect>()))
            effect.ApplyCardStateModifiers(cardState, this, saveManager, cardManager);
    }

    public void ApplyCardStateModifiers(List<CardState> cardStates)
    {
        if (cardStates == null) return;
        foreach (CardState cardState in cardStates) ApplyCardStateModifiers(cardState, false);
    }

    public List<T> GetRelicEffects<T>(List<T> outList)
    {
        foreach (RelicEffectBase effect in AllEffects())
            if (effect is T match) outList.Add(match);
        return outList;
    }

    public bool TryGetRandomizedWaveOrderRelic(out IRandomizeWaveOrderRelicEffect randomizeWaveOrderRelicEffect)
    {
        var effects = GetRelicEffects(new List<IRandomizeWaveOrderRelicEffect>());
        randomizeWaveOrderRelicEffect = effects.Count > 0 ? effects[0] : null;
        return randomizeWaveOrderRelicEffect != null;
    }

    public void OnCardPermanentUpgradeApplied(CardState cardState, CardManager cardManager)
    {
    }

    public int GetUnitSpawnCountModifiedByRelics(CharacterData characterData, int count, Team.Type team) => count;

    public void NotifyRelicTriggered(RelicState relicState, CharacterState character)
    {
    }

    private List<RelicEffectBase> AllEffects()
    {
        var effects = new List<RelicEffectBase>();
        foreach (RelicState relicState in relicStates)
            if (relicState != null) effects.AddRange(relicState.GetRelicEffects());
        return effects;
    }
}
