// Stand-in for the game's CharacterData: a unit's data asset; its getters return its fields.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// Holds a unit's data in public fields read back by getters, plus a few derived results.
/// GetSubtypes resolves each subtype key through SubtypeManager and skips keys that give null. The
/// two text methods skip null entries and empty trigger keys, joining status ids with their counts
/// by spaces and trigger description keys by newlines, without localizing those keys.
/// AddCharactersReferencedByCharacters gathers each character named by a trigger effect's parameter
/// and appends those the passed collection lacks, so it reaches only one level of references.
/// </summary>
public class CharacterData : GameData
{
    public string nameKey = "";
    public string nameEnglish = "";
    public int attackDamage;
    public int health;
    public int size = 1;
    public List<string> subtypeKeys = new List<string>();
    public StatusEffectStackData[] startingStatusEffects = new StatusEffectStackData[0];
    public string[] statusEffectImmunities = new string[0];
    public List<CharacterTriggerData> triggers = new List<CharacterTriggerData>();
    public List<ActionGroupData> bossActionGroups = new List<ActionGroupData>();
    public List<RoomModifierData> roomModifiers = new List<RoomModifierData>();
    public CardData unitAbility;
    public CardData graftedEquipment;
    public RelicData enemyRelicData;
    public VfxAtLoc deathVFX;
    public VfxAtLoc bossSpellCastVfx;
    public Sprite characterSpriteCache;
    public bool isMiniboss;
    public bool isOuterTrainBoss;
    public bool isCompanionBoss;
    public bool chosenVariant;
    public bool lifemotherVariant;
    public bool hideInLogbook;
    public bool isChampion;
    public bool canAttack = true;

    public string GetNameKey() => nameKey;

    public string GetName() => nameKey.Localize();

    public string Cheat_GetNameEnglish() => string.IsNullOrEmpty(nameEnglish) ? GetName() : nameEnglish;

    public int GetAttackDamage() => attackDamage;

    public int GetHealth() => health;

    public int GetSize() => size;

    public List<SubtypeData> GetSubtypes()
    {
        var subtypes = new List<SubtypeData>();
        foreach (string key in subtypeKeys)
        {
            SubtypeData subtype = SubtypeManager.GetSubtypeData(key);
            if (subtype != null)
            {
                subtypes.Add(subtype);
            }
        }
        return subtypes;
    }

    public StatusEffectStackData[] GetStartingStatusEffects() => startingStatusEffects;

    public IReadOnlyList<CharacterTriggerData> GetTriggers() => triggers;

    public List<ActionGroupData> GetBossActionData() => bossActionGroups;

    public List<RoomModifierData> GetRoomModifiersData() => roomModifiers;

    public CardData GetUnitAbilityCardData() => unitAbility;

    public CardData GetGraftedEquipment() => graftedEquipment;

    public RelicData GetEnemyRelicData() => enemyRelicData;

    public VfxAtLoc GetBossSpellCastVfx() => bossSpellCastVfx;

    public bool IsChampion() => isChampion;

    public bool GetCanAttack() => canAttack;

    public bool IsMiniboss() => isMiniboss;

    public bool IsOuterTrainBoss() => isOuterTrainBoss;

    public bool IsCompanionBoss() => isCompanionBoss;

    public bool IsChosenVariant() => chosenVariant;

    public bool GetHideInLogbook() => hideInLogbook;

    public bool IsLifemotherVariant() => lifemotherVariant;

    public string GetStartingStatusEffectText()
    {
        StatusEffectStackData[] statuses = GetStartingStatusEffects();
        var text = new StringBuilder();
        if (statuses != null)
        {
            foreach (StatusEffectStackData status in statuses)
            {
                if (status == null)
                {
                    continue;
                }
                if (text.Length > 0)
                {
                    text.Append(' ');
                }
                text.Append(status.statusId).Append(' ').Append(status.count);
            }
        }
        return text.ToString();
    }

    public string GetCharacterCardText()
    {
        IReadOnlyList<CharacterTriggerData> characterTriggers = GetTriggers();
        var text = new StringBuilder();
        for (int i = 0; i < characterTriggers.Count; i++)
        {
            CharacterTriggerData trigger = characterTriggers[i];
            if (trigger == null || string.IsNullOrEmpty(trigger.descriptionKey))
            {
                continue;
            }
            if (text.Length > 0)
            {
                text.Append('\n');
            }
            text.Append(trigger.descriptionKey);
        }
        return text.ToString();
    }

    public static void AddCharactersReferencedByCharacters(ICollection<CharacterData> characters)
    {
        var found = new List<CharacterData>();
        foreach (CharacterData character in characters)
        {
            if (character == null)
            {
                continue;
            }
            foreach (CharacterTriggerData trigger in character.triggers)
            {
                foreach (CardEffectData effect in trigger?.GetEffects() ?? new List<CardEffectData>())
                {
                    CharacterData referenced = ReferencedCharacter(effect);
                    if (referenced != null && !found.Contains(referenced))
                    {
                        found.Add(referenced);
                    }
                }
            }
        }
        foreach (CharacterData character in found)
        {
            if (!characters.Contains(character))
            {
                characters.Add(character);
            }
        }
    }

    private static CharacterData ReferencedCharacter(CardEffectData effect) => effect?.GetParamCharacterData();

    public static void GetLocalizedSubtypes(List<SubtypeData> subtypes, StringBuilder text, bool newLine)
    {
        foreach (SubtypeData subtype in subtypes)
        {
            if (subtype == null || subtype.IsNone)
            {
                continue;
            }
            if (text.Length > 0)
            {
                text.Append(newLine ? "\n" : ", ");
            }
            text.Append(subtype.Key.Localize());
        }
    }
}
