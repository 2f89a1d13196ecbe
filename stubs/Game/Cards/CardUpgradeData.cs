// Stand-in for the game's CardUpgradeData: the data asset of a card upgrade; its fields are read and set by name.
using System.Collections.Generic;
using UnityEngine;

public class CardUpgradeData : GameData
{
    public string upgradeTitleKey;
    public string upgradeDescriptionKey;
    public Sprite upgradeIcon;
    public bool hideUpgradeIconOnCard;
    public bool showUpgradeDescriptionOnCards;
    public bool isUnique;
    public int bonusDamage;
    public int bonusHP;
    public int unhealedBonusHP;
    public int bonusHeal;
    public int bonusSize;
    public int bonusEquipment;
    public int bonusUpgradeSlotCount;
    public int costReduction;
    public int xCostReduction;
    public bool restrictSizeToRoomCapacity;
    public bool upgradeWillBeScaledByNonMagicPowerTrait;
    public bool isRegionRunUpgrade;
    public bool excludeFromClones;
    public bool skipDefaultStatusEffectNotif;
    public CardData unitAbilityUpgrade;
    public bool doNotReplaceExistingUnitAbility;
    public CardData roomAbilityUpgrade;
    public List<StatusEffectStackData> statusEffectUpgrades = new List<StatusEffectStackData>();
    public List<CardTraitData> traitDataUpgrades = new List<CardTraitData>();
    public List<string> removeTraitUpgrades = new List<string>();
    public List<CharacterTriggerData> triggerUpgrades = new List<CharacterTriggerData>();
    public List<CardTriggerEffectData> cardTriggerUpgrades = new List<CardTriggerEffectData>();
    public List<RoomModifierData> roomModifierUpgrades = new List<RoomModifierData>();
    public List<CardUpgradeMaskData> filters = new List<CardUpgradeMaskData>();
    public List<CardUpgradeData> upgradesToRemove = new List<CardUpgradeData>();

    public string GetAssetKey() => name;
    public string GetUpgradeTitleKey() => upgradeTitleKey;
    public string GetUpgradeDescriptionKey() => upgradeDescriptionKey;
    public Sprite GetUpgradeIcon() => upgradeIcon;
    public bool GetHideUpgradeIconOnCard() => hideUpgradeIconOnCard;
    public bool GetShowUpgradeDescriptionOnCards() => showUpgradeDescriptionOnCards;
    public bool IsUnique() => isUnique;
    public int GetBonusDamage() => bonusDamage;
    public int GetBonusHP() => bonusHP;
    public int GetUnhealedBonusHP() => unhealedBonusHP;
    public int GetBonusHeal() => bonusHeal;
    public int GetBonusSize() => bonusSize;
    public int GetBonusEquipment() => bonusEquipment;
    public int GetBonusUpgradeSlotCount() => bonusUpgradeSlotCount;
    public int GetCostReduction() => costReduction;
    public int GetXCostReduction() => xCostReduction;
    public bool GetRestrictSizeToRoomCapacity() => restrictSizeToRoomCapacity;
    public bool GetUpgradeWillBeScaledByNonMagicPowerTrait() => upgradeWillBeScaledByNonMagicPowerTrait;
    public bool GetIsRegionRunUpgrade() => isRegionRunUpgrade;
    public bool GetExcludeFromClones() => excludeFromClones;
    public bool GetSkipDefaultStatusEffectNotif() => skipDefaultStatusEffectNotif;
    public CardData GetUnitAbilityUpgrade() => unitAbilityUpgrade;
    public bool GetDoNotReplaceExistingUnitAbility() => doNotReplaceExistingUnitAbility;
    public CardData GetRoomAbilityUpgrade() => roomAbilityUpgrade;
    public List<StatusEffectStackData> GetStatusEffectUpgrades() => statusEffectUpgrades;
    public List<CardTraitData> GetTraitDataUpgrades() => traitDataUpgrades;
    public List<string> GetRemoveTraitUpgrades() => removeTraitUpgrades;
    public List<CharacterTriggerData> GetCharacterTriggerUpgrades() => triggerUpgrades;
    public List<CardTriggerEffectData> GetCardTriggerUpgrades() => cardTriggerUpgrades;
    public List<RoomModifierData> GetRoomModifierUpgrades() => roomModifierUpgrades;
    public List<CardUpgradeMaskData> GetFilters() => filters;
    public List<CardUpgradeData> GetUpgradesToRemove() => upgradesToRemove;

    public void GetCardText(out string cardText, CardState cardState, RelicManager relicManager, SaveManager saveManager, bool includeStats, bool forPreview)
    {
        cardText = string.IsNullOrEmpty(upgradeDescriptionKey) ? string.Empty : upgradeDescriptionKey.Localize(new CardEffectLocalizationContext(cardState));
    }
}
