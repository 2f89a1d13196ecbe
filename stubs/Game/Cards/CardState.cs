// Stand-in for the game's CardState: a card in a deck or in play, wrapping its CardData plus its upgrades, traits and modifiers.
using System;
using System.Collections.Generic;
using System.Text;

public class CardState
{
    public enum UpgradeDisabledReason
    {
        None,
        AlreadyUpgraded,
        MaxUpgradeCount,
    }

    public CardData cardData;
    public CardStateModifiers cardModifiers = new CardStateModifiers();
    public CardStateModifiers temporaryCardModifiers = new CardStateModifiers();
    public List<CardEffectState> effectStates = new List<CardEffectState>();
    public List<CardTriggerEffectState> triggers = new List<CardTriggerEffectState>();
    public List<CardTraitData> traits = new List<CardTraitData>();
    public List<CardTraitState> traitStates = new List<CardTraitState>();
    public List<CardTraitState> temporaryTraitStates = new List<CardTraitState>();
    public string cardBodyText = string.Empty;
    public int damageBonus;

    public bool IsPurified { get; set; }

    public UpgradeDisabledReason CurrentDisabledReason { get; set; }

    public CardState()
    {
    }

    public CardState(CardData cardData, SaveManager saveManager, bool addStartingUpgrades, bool isPreview)
    {
        Setup(cardData, saveManager, addStartingUpgrades, isPreview);
    }

    public void Setup(CardData cardData, SaveManager saveManager, bool addStartingUpgrades, bool isPreview)
    {
        this.cardData = cardData;
        effectStates.Clear();
        foreach (CardEffectData effectData in cardData.GetEffects())
        {
            var effectState = new CardEffectState();
            effectState.Setup(effectData, this, saveManager);
            effectStates.Add(effectState);
        }
        triggers.Clear();
        foreach (CardTriggerEffectData trigger in cardData.GetCardTriggers())
        {
            triggers.Add(new CardTriggerEffectState(trigger));
        }
        if (addStartingUpgrades)
        {
            foreach (CardUpgradeData upgradeData in cardData.GetStartingUpgrades())
            {
                var upgrade = new CardUpgradeState();
                upgrade.Setup(upgradeData, false, false);
                cardModifiers.AddUpgrade(upgrade, null);
            }
        }
        SetupTraits(saveManager);
        SetupMergeCards(saveManager);
        UpdateCardBodyText(saveManager);
    }

    public void SetupTraits(SaveManager saveManager)
    {
        traits.Clear();
        traitStates.Clear();
        temporaryTraitStates.Clear();
        foreach (CardTraitData trait in cardData.GetTraits())
        {
            AddTraitInternal(trait, false);
        }
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            AddUpgradeTraits(upgrade, false);
        }
        foreach (CardUpgradeState upgrade in temporaryCardModifiers.GetCardUpgrades())
        {
            AddUpgradeTraits(upgrade, true);
        }
    }

    public void SetupMergeCards(SaveManager saveManager)
    {
        if (cardModifiers.HasMergedCards())
        {
            AddAllMergeEffects(saveManager);
        }
    }

    public void AddAllMergeEffects(SaveManager saveManager)
    {
        foreach (int id in cardModifiers.GetMergedCardStateIDs())
        {
            CardState source = saveManager?.GetMergedCardState(id);
            if (source == null)
            {
                continue;
            }
            foreach (CardEffectData effectData in source.GetEffects())
            {
                AddMergeEffect(effectData, saveManager);
            }
        }
    }

    public void AddMergeEffect(CardEffectData effectData, SaveManager saveManager)
    {
        var effectState = new CardEffectState();
        effectState.Setup(effectData, this, saveManager);
        effectStates.Add(effectState);
    }

    public string GetCardDataID() => cardData?.GetID();
    public CardData GetCardData() => cardData;
    public string GetAssetName() => cardData?.name;
    public string GetTitleKey() => cardData?.GetNameKey();
    public string GetTitle() => cardData?.GetName();
    public string GetOverrideDescriptionKey() => cardData?.GetOverrideDescriptionKey();
    public CardType GetCardType() => cardData?.GetCardType() ?? CardType.Invalid;
    public CardTargetMode GetCardTargetMode() => cardData.GetCardTargetMode();
    public bool GetTargetsRoom() => cardData.GetTargetsRoom();
    public CharacterData GetSpawnCharacterData() => cardData?.GetSpawnCharacterData();
    public CardStateModifiers GetCardStateModifiers() => cardModifiers;
    public CardStateModifiers GetTemporaryCardStateModifiers() => temporaryCardModifiers;
    public List<CardEffectState> GetEffectStates() => effectStates;
    public List<CardTriggerEffectState> GetTriggers() => triggers;
    public List<CardTraitData> GetTraits() => traits;
    public List<CardTraitState> GetTraitStates() => traitStates;
    public bool IsMonsterCard() => GetCardType() == CardType.Monster;
    public bool IsChampionCard() => GetSpawnCharacterData()?.IsChampion() ?? false;
    public bool IsAnyAbility() => cardData != null && (cardData.IsUnitAbility() || cardData.IsRoomAbility());

    public List<CardEffectData> GetEffects()
    {
        var result = new List<CardEffectData>();
        foreach (CardEffectState effectState in effectStates)
        {
            result.Add(effectState.GetSourceCardEffectData());
        }
        return result;
    }

    public bool HasTrait(Type traitStateType) => traitStates.Exists(traitStateType.IsInstanceOfType);

    public bool HasPermanentTrait(Type traitStateType) =>
        traitStates.Exists(trait => traitStateType.IsInstanceOfType(trait) && !temporaryTraitStates.Contains(trait));

    public bool HasUnitAbilityUpgrade()
    {
        foreach (CardStateModifiers modifiers in new[] { cardModifiers, temporaryCardModifiers })
        {
            foreach (CardUpgradeState upgrade in modifiers.GetCardUpgrades())
            {
                if (upgrade.GetCardUpgradeData()?.GetUnitAbilityUpgrade() != null)
                {
                    return true;
                }
            }
        }
        return false;
    }

    public int GetCostWithoutTraits(bool includeTemporaryUpgrades)
    {
        int cost = cardData.GetCost();
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            cost -= upgrade.GetCostReduction();
        }
        if (includeTemporaryUpgrades)
        {
            foreach (CardUpgradeState upgrade in temporaryCardModifiers.GetCardUpgrades())
            {
                cost -= upgrade.GetCostReduction();
            }
        }
        return cost;
    }

    public int GetSize(bool includeTemporaryUpgrades)
    {
        int size = GetSpawnCharacterData()?.GetSize() ?? 0;
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            size += upgrade.GetAdditionalSize();
        }
        if (includeTemporaryUpgrades)
        {
            foreach (CardUpgradeState upgrade in temporaryCardModifiers.GetCardUpgrades())
            {
                size += upgrade.GetAdditionalSize();
            }
        }
        return size;
    }

    public int GetVisibleUpgradeCount()
    {
        int count = 0;
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            if (upgrade.GetCardUpgradeData() == null || !upgrade.GetCardUpgradeData().GetHideUpgradeIconOnCard())
            {
                count++;
            }
        }
        return count;
    }

    public bool TryGetStatusEffects(List<StatusEffectStackData> statusEffects)
    {
        StatusEffectStackData[] starting = GetSpawnCharacterData()?.GetStartingStatusEffects();
        if (starting != null)
        {
            statusEffects.AddRange(starting);
        }
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            List<StatusEffectStackData> upgrades = upgrade.GetCardUpgradeData()?.GetStatusEffectUpgrades();
            if (upgrades != null)
            {
                statusEffects.AddRange(upgrades);
            }
        }
        return statusEffects.Count > 0;
    }

    public bool AddTrait(CardTraitData traitData) => AddTraitInternal(traitData, false);

    public void ApplyPermanentUpgrade(CardUpgradeState upgrade, SaveManager saveManager, bool fromRelic = false, RelicManager relicManager = null)
    {
        CardUpgradeData upgradeData = upgrade.GetCardUpgradeData();
        if (upgradeData != null)
        {
            foreach (CardUpgradeData toRemove in upgradeData.GetUpgradesToRemove())
            {
                cardModifiers.GetCardUpgrades().RemoveAll(existing => toRemove != null && existing.GetCardUpgradeDataId() == toRemove.GetID());
            }
        }
        cardModifiers.AddUpgrade(upgrade, relicManager);
        SetupTraits(saveManager);
        UpdateDamageText();
        UpdateCardBodyText(saveManager);
    }

    public void CopyPermanentUpgrades(CardStateModifiers sourceModifiers, AllGameData allGameData, SaveManager saveManager, RelicManager relicManager)
    {
        CopyUpgrades(sourceModifiers, cardModifiers, allGameData, false);
        SetupTraits(saveManager);
        UpdateDamageText();
    }

    public void CopyTemporaryUpgrades(CardStateModifiers sourceModifiers, AllGameData allGameData, SaveManager saveManager, RelicManager relicManager)
    {
        CopyUpgrades(sourceModifiers, temporaryCardModifiers, allGameData, true);
        SetupTraits(saveManager);
        UpdateDamageText();
    }

    public void RemoveUpgrade(int index, CardStateModifiers modifiers)
    {
        modifiers.RemoveUpgradeAt(index);
        UpdateDamageText();
    }

    public void RemoveTraitUpgrades(CardUpgradeState upgrade)
    {
        List<CardTraitData> upgradeTraits = upgrade.GetCardUpgradeData()?.GetTraitDataUpgrades();
        if (upgradeTraits == null)
        {
            return;
        }
        foreach (CardTraitData trait in upgradeTraits)
        {
            traits.Remove(trait);
            traitStates.RemoveAll(state => state.GetCardTraitData() == trait);
            temporaryTraitStates.RemoveAll(state => state.GetCardTraitData() == trait);
        }
    }

    public void UpdateDamageText()
    {
        int bonus = 0;
        foreach (CardStateModifiers modifiers in new[] { cardModifiers, temporaryCardModifiers })
        {
            foreach (CardUpgradeState upgrade in modifiers.GetCardUpgrades())
            {
                bonus += upgrade.GetAttackDamage();
            }
            foreach (int amount in modifiers.GetAdditionalDamage())
            {
                bonus += amount;
            }
        }
        damageBonus = bonus;
    }

    public void UpdateCardBodyText(SaveManager saveManager)
    {
        string text = string.Empty;
        GenerateCardBodyText(saveManager, ref text);
        cardBodyText = text;
    }

    public string GetCardText(CardStatistics cardStatistics, SaveManager saveManager, bool includeUpgrades)
    {
        string text = string.Empty;
        GenerateCardBodyText(saveManager, ref text);
        return text;
    }

    public void GenerateCardBodyText(SaveManager saveManager, ref string generatedText)
    {
        generatedText = GenerateCardEffectText(saveManager);
    }

    public string GenerateCardEffectText(SaveManager saveManager)
    {
        var lines = new List<string>();
        string overrideKey = GetOverrideDescriptionKey();
        if (!string.IsNullOrEmpty(overrideKey))
        {
            lines.Add(overrideKey.Localize(new CardEffectLocalizationContext(this)));
        }
        lines.AddRange(cardModifiers.GetMergeCardOverrideDescriptions(saveManager));
        foreach (CardUpgradeState upgrade in cardModifiers.GetCardUpgrades())
        {
            CardUpgradeData upgradeData = upgrade.GetCardUpgradeData();
            if (upgradeData != null && upgradeData.GetShowUpgradeDescriptionOnCards() && !string.IsNullOrEmpty(upgradeData.GetUpgradeDescriptionKey()))
            {
                lines.Add(upgradeData.GetUpgradeDescriptionKey().Localize(new CardEffectLocalizationContext(this)));
            }
        }
        return string.Join("\n", lines);
    }

    public void GetCardTypeCardText(ref string outCardText)
    {
        List<SubtypeData> subtypes = GetSpawnCharacterData()?.GetSubtypes();
        if (subtypes == null)
        {
            outCardText = string.Empty;
            return;
        }
        var text = new StringBuilder();
        CharacterData.GetLocalizedSubtypes(subtypes, text, false);
        outCardText = text.ToString();
    }

    private void AddUpgradeTraits(CardUpgradeState upgrade, bool temporary)
    {
        CardUpgradeData upgradeData = upgrade.GetCardUpgradeData();
        if (upgradeData == null)
        {
            return;
        }
        foreach (string removed in upgradeData.GetRemoveTraitUpgrades())
        {
            traits.RemoveAll(trait => trait.GetTraitStateName() == removed);
            traitStates.RemoveAll(state => state.GetCardTraitData()?.GetTraitStateName() == removed);
        }
        foreach (CardTraitData trait in upgradeData.GetTraitDataUpgrades())
        {
            AddTraitInternal(trait, temporary);
        }
    }

    internal bool AddTraitInternal(CardTraitData traitData, bool temporary)
    {
        if (traitData == null || traits.Contains(traitData))
        {
            return false;
        }
        traits.Add(traitData);
        CardTraitState traitState = CardTraitState.Create(traitData, this);
        if (traitState != null)
        {
            traitStates.Add(traitState);
            if (temporary)
            {
                temporaryTraitStates.Add(traitState);
            }
        }
        return true;
    }

    private static void CopyUpgrades(CardStateModifiers source, CardStateModifiers target, AllGameData allGameData, bool temporary)
    {
        foreach (CardUpgradeState upgrade in source.GetCardUpgrades())
        {
            CardUpgradeData upgradeData = upgrade.GetCardUpgradeData() ?? allGameData?.FindCardUpgradeData(upgrade.GetCardUpgradeDataId());
            var copy = new CardUpgradeState();
            copy.Setup(upgradeData, temporary, false);
            copy.SetAttackDamage(upgrade.GetAttackDamage());
            copy.SetAdditionalHP(upgrade.GetAdditionalHP());
            target.AddUpgrade(copy, null);
        }
    }
}
