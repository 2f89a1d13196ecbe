// Stand-in for the game's CardStateModifiers: the upgrades, stat growth and merged/grafted/boxed cards attached to a card.
using System.Collections.Generic;

/// <summary>
/// Holds a card's upgrades, lists of added damage and HP amounts, and merged, grafted and boxed
/// card IDs; adding or removing an upgrade and CopyFrom set combinedTraitsDirty, while the damage,
/// HP and merge additions leave it alone, and CopyFrom appends to the existing lists instead of
/// replacing them.
/// </summary>
public class CardStateModifiers
{
    public List<CardUpgradeState> cardUpgrades = new List<CardUpgradeState>();
    public List<int> additionalDamage = new List<int>();
    public List<int> additionalHP = new List<int>();
    public List<int> mergedCardStateIDs = new List<int>();
    public int graftedEquipmentCardStateId = -1;
    public List<int> boxedCardStateIds = new List<int>();
    public bool combinedTraitsDirty;

    public CardState GraftedEquipmentCardState { get; set; }

    public List<CardUpgradeState> GetCardUpgrades() => cardUpgrades;
    public List<int> GetAdditionalDamage() => additionalDamage;
    public List<int> GetAdditionalHP() => additionalHP;
    public IReadOnlyList<int> GetMergedCardStateIDs() => mergedCardStateIDs;
    public bool HasMergedCards() => mergedCardStateIDs.Count > 0;

    public void AddUpgrade(CardUpgradeState upgrade, RelicManager relicManager)
    {
        cardUpgrades.Add(upgrade);
        SetCombinedTraitsDirty();
    }

    internal void RemoveUpgradeAt(int index)
    {
        cardUpgrades.RemoveAt(index);
        SetCombinedTraitsDirty();
    }

    public void IncrementAdditionalDamage(int amount)
    {
        additionalDamage.Add(amount);
    }

    public void IncrementAdditionalHP(int amount)
    {
        additionalHP.Add(amount);
    }

    public void AddSourceMergeCard(CardState sourceCard, SaveManager saveManager)
    {
        mergedCardStateIDs.Add(saveManager.ActiveSaveData.AddMergedCardState(sourceCard));
    }

    public void GraftEquipment(int graftedEquipmentIndex, SaveManager saveManager)
    {
        graftedEquipmentCardStateId = graftedEquipmentIndex;
        GraftedEquipmentCardState = saveManager?.ActiveSaveData?.GetGraftedCardState(graftedEquipmentIndex);
    }

    public List<string> GetMergeCardOverrideDescriptions(SaveManager saveManager)
    {
        var result = new List<string>();
        foreach (int id in mergedCardStateIDs)
        {
            string key = saveManager?.GetMergedCardState(id)?.GetOverrideDescriptionKey();
            if (!string.IsNullOrEmpty(key))
            {
                result.Add(key.Localize());
            }
        }
        return result;
    }

    internal void CopyFrom(CardStateModifiers other)
    {
        cardUpgrades.AddRange(other.cardUpgrades);
        additionalDamage.AddRange(other.additionalDamage);
        additionalHP.AddRange(other.additionalHP);
        mergedCardStateIDs.AddRange(other.mergedCardStateIDs);
        graftedEquipmentCardStateId = other.graftedEquipmentCardStateId;
        GraftedEquipmentCardState = other.GraftedEquipmentCardState;
        boxedCardStateIds.AddRange(other.boxedCardStateIds);
        SetCombinedTraitsDirty();
    }

    private void SetCombinedTraitsDirty()
    {
        combinedTraitsDirty = true;
    }
}
