// Stand-in for the game's CardData: the data asset of a card; its fields are read and set by name.
using System.Collections.Generic;
using UnityEngine;

public class CardData : GameData
{
    public enum CostType
    {
        Default,
        NonPlayable,
        ConsumeRemainingEnergy,
    }

    public string nameKey;
    public int cost;
    public CostType costType;
    public string overrideDescriptionKey;
    public ClassData linkedClass;
    public List<string> cardLoreTooltipKeys = new List<string>();
    public bool targetless;
    public bool targetsRoom;
    public List<CardEffectData> effects = new List<CardEffectData>();
    public List<CharacterTriggerData> effectTriggers = new List<CharacterTriggerData>();
    public List<CardTriggerEffectData> triggers = new List<CardTriggerEffectData>();
    public List<CardUpgradeData> startingUpgrades = new List<CardUpgradeData>();
    public List<CardTraitData> traits = new List<CardTraitData>();
    public CardType cardType;
    public CollectableRarity rarity;
    public CharacterData spawnCharacterData;
    public bool isUnitAbility;
    public bool isRoomAbility;
    public bool isArchived;
    public ShinyShoe.DLC requiredDLC;
    public GameObject cardArtPrefabVariant;
    public Sprite cachedSprite;

    public bool IsArchived => isArchived;

    public string GetNameKey() => nameKey;
    public string GetName() => nameKey.Localize();
    public int GetCost() => cost;
    public CostType GetCostType() => costType;
    public string GetOverrideDescriptionKey() => overrideDescriptionKey;
    public bool GetTargetsRoom() => targetsRoom;
    public List<CardEffectData> GetEffects() => effects;
    public List<CharacterTriggerData> GetEffectTriggers() => effectTriggers;
    public List<CardTriggerEffectData> GetCardTriggers() => triggers;
    public List<CardUpgradeData> GetStartingUpgrades() => startingUpgrades;
    public List<CardTraitData> GetTraits() => traits;
    public CardType GetCardType() => cardType;
    public CollectableRarity GetRarity() => rarity;
    public CharacterData GetSpawnCharacterData() => spawnCharacterData;
    public bool IsUnitAbility() => isUnitAbility;
    public bool IsRoomAbility() => isRoomAbility;
    public ShinyShoe.DLC GetRequiredDLC() => requiredDLC;

    public CardTargetMode GetCardTargetMode()
    {
        if (targetsRoom)
        {
            return CardTargetMode.Room;
        }
        return targetless ? CardTargetMode.Global : CardTargetMode.Single;
    }

    public bool GetCardArtPrefabVariant(out GameObject cardPrefab)
    {
        cardPrefab = cardArtPrefabVariant;
        return cardPrefab != null;
    }

    public void ClearSpriteCache()
    {
        cachedSprite = null;
    }
}
