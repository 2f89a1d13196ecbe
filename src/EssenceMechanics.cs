/*
 * Turns an essence definition into changes on a card upgrade: status stacks, copied room
 * modifiers, traits, copied or newly built character triggers, an optional unit ability and a
 * localized description term. Source data objects are copied with MemberwiseClone or
 * Object.Instantiate, and the copies are then patched through reflection. That way, fields set
 * afterwards land on the copies, not on the source character's assets. Patched upgrades and
 * abilities get ids with a fixed prefix and are kept in two static dictionaries. The resolvers
 * look ids up there, and on a miss they pass the parent id recovered from the prefix to
 * GetOrCreate and look again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static DivineWar.EssenceFusion;
using HarmonyLib;
using I2.Loc;
using UnityEngine;

namespace DivineWar;

/// <summary>
/// A status id paired with a stack count.
/// </summary>
internal sealed class EssenceStatusSpec
{
    internal string id;
    internal int count;
}

/// <summary>
/// Copies selected mechanics of the source character into an essence upgrade.
/// Nested upgrades and abilities are rebuilt on demand from their ids.
/// </summary>
internal static class EssenceMechanics
{
    /// <summary>
    /// Both prefixes mark generated ids. A nested upgrade id is the prefix, the escaped parent
    /// upgrade id, '|' and a sequence number. An ability id is the prefix followed by the escaped
    /// upgrade id.
    /// </summary>
    private const string NestedPrefix = "tch.divinewar.essence.nested.v1|";
    private const string AbilityPrefix = "tch.divinewar.essence.ability.v1|";
    private static readonly Dictionary<string, CardUpgradeData>
        NestedUpgrades = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, CardData> NestedAbilities =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Object.MemberwiseClone is protected, so Clone invokes it through reflection. The copy is
    /// shallow: lists and referenced objects stay shared until a field is replaced.
    /// </summary>
    private static readonly System.Reflection.MethodInfo CloneMethod =
        typeof(object).GetMethod(
            "MemberwiseClone",
            System.Reflection.BindingFlags.Instance
            | System.Reflection.BindingFlags.NonPublic);

    internal static void Apply(
        CardUpgradeData upgrade,
        EssenceDefinition definition,
        CharacterData source,
        AllGameData allData)
    {
        // Either argument being null leaves the upgrade unchanged.
        if (definition == null || source == null)
        {
            return;
        }
        // The counter runs across every effect patch in this call, so each nested upgrade made
        // from one parent gets a distinct sequence in its id.
        var order = 0;
        foreach (var specification in definition.statusEffects)
        {
            // Entries with a blank id or a count of zero or less are skipped.
            if (!string.IsNullOrWhiteSpace(specification.id)
                && specification.count > 0)
            {
                upgrade.GetStatusEffectUpgrades().Add(
                    new StatusEffectStackData
                    {
                        statusId = specification.id,
                        count = specification.count
                    });
            }
        }

        var rooms = source.GetRoomModifiersData();
        // Indices outside the source's room modifier list are ignored. Each kept modifier is
        // cloned and its description key blanked. The single paramInt override, when present,
        // applies to every copied modifier.
        foreach (var index in definition.roomModifiers)
        {
            if (index < 0 || index >= rooms.Count)
            {
                continue;
            }
            var room = Clone(rooms[index]);
            Set(room, "descriptionKey", "");
            if (definition.roomModifierParamInt is int roomValue)
            {
                Set(room, "paramInt", roomValue);
            }
            upgrade.GetRoomModifierUpgrades().Add(room);
        }

        foreach (var index in definition.sourceCardTraits)
        {
            // Indices point into the trait list of the card named by definition.cardId. The trait
            // objects are added by reference, not copied. Nothing is added if that card cannot be
            // found or the index is out of range.
            if (index >= 0
                && allData?.FindCardData(definition.cardId)
                        ?.GetTraits() is { } traits
                && index < traits.Count)
            {
                upgrade.GetTraitDataUpgrades().Add(traits[index]);
            }
        }
        foreach (var name in definition.traitNames)
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                var trait = new CardTraitData();
                trait.Setup(name);
                upgrade.GetTraitDataUpgrades().Add(trait);
            }
        }

        var triggers = source.GetTriggers().ToArray();
        // A patched effect may receive a cloned upgrade; effects still
        // holding the original upgrade are retargeted by its id.
        var upgradeMap = new Dictionary<string, CardUpgradeData>(
            StringComparer.Ordinal);
        // A rule with sourceIndex copies one of the source character's triggers. A rule without it
        // builds a trigger from a source ability effect or from the patches' effect names.
        foreach (var rule in definition.triggers)
        {
            CharacterTriggerData trigger;
            if (rule.sourceIndex is int triggerIndex)
            {
                if (triggerIndex < 0 || triggerIndex >= triggers.Length)
                {
                    Plugin.Log(
                        "Essence trigger index out of range for "
                        + definition.cardId);
                    continue;
                }
                trigger = Clone(triggers[triggerIndex]);
                var effects = trigger.GetEffects()
                    .Select(Clone).ToList();
                // keepEffects holds indices into the source trigger's effect list, while patch
                // indices then refer to the filtered list. For example, with three effects and
                // keepEffects {0, 2}, the list becomes [e0, e2], and a patch with index 1 modifies
                // what was e2.
                if (rule.keepEffects.Count > 0)
                {
                    effects = effects.Where((_, i) =>
                        rule.keepEffects.Contains(i)).ToList();
                }
                if (rule.trigger is int triggerType)
                {
                    Set(trigger, "trigger",
                        (CharacterTriggerData.Trigger)triggerType);
                }
                foreach (var effectPatch in rule.effects)
                {
                    if (effectPatch.index >= 0
                        && effectPatch.index < effects.Count)
                    {
                        var oldUpgrade =
                            effects[effectPatch.index]
                                .GetParamCardUpgradeData();
                        Patch(effects[effectPatch.index], effectPatch, allData,
                            upgrade.GetID(), order++);
                        var newUpgrade =
                            effects[effectPatch.index]
                                .GetParamCardUpgradeData();
                        // If Patch swapped in a new nested upgrade, the old upgrade's id is mapped
                        // to the new one. The loop below then points other kept effects sharing
                        // that old upgrade at the same replacement.
                        if (oldUpgrade != null
                            && newUpgrade != null
                            && !ReferenceEquals(oldUpgrade, newUpgrade))
                        {
                            upgradeMap[oldUpgrade.GetID()] = newUpgrade;
                        }
                    }
                }
                foreach (var effect in effects)
                {
                    var effectUpgrade =
                        effect.GetParamCardUpgradeData();
                    if (effectUpgrade != null
                        && upgradeMap.TryGetValue(
                            effectUpgrade.GetID(),
                            out var retarget))
                    {
                        Set(effect, "paramCardUpgradeData", retarget);
                    }
                }
                // The trigger is a shallow clone that still shares the source's effect list, so a
                // new list is assigned instead of editing the shared one.
                Set(trigger, "effects", effects);
            }
            else
            {
                var effects = new List<CardEffectData>();
                if (rule.sourceAbilityEffect is int abilityEffect)
                {
                    var sourceEffects = source.GetUnitAbilityCardData()
                        ?.GetEffects();
                    if (sourceEffects != null && abilityEffect >= 0
                        && abilityEffect < sourceEffects.Count)
                    {
                        var effect = Clone(sourceEffects[abilityEffect]);
                        // Only patches with index 0 are applied, because this path yields at most
                        // one effect.
                        foreach (var effectPatch in rule.effects)
                        {
                            if (effectPatch.index == 0)
                            {
                                Patch(
                                    effect,
                                    effectPatch,
                                    allData,
                                    upgrade.GetID(),
                                    order++);
                            }
                        }
                        effects.Add(effect);
                    }
                }
                foreach (var effectPatch in rule.effects)
                {
                    // When a source ability effect was requested, the patches were already used on
                    // it, so no effects are built from names.
                    if (rule.sourceAbilityEffect is not null)
                    {
                        break;
                    }
                    if (string.IsNullOrWhiteSpace(
                            effectPatch.effect))
                    {
                        continue;
                    }
                    var effectType = effectPatch.effect ?? "";
                    // A patch without a team targets Monsters.
                    var team =
                        (Team.Type)(effectPatch.team
                         ?? (int)Team.Type.Monsters);
                    var effect = new CardEffectData(
                        effectType,
                        null,
                        team,
                        null);
                    Patch(effect, effectPatch, allData,
                        upgrade.GetID(), order++);
                    effects.Add(effect);
                }
                // A rule that produced no effects adds no trigger. The trigger type defaults to
                // enum value 0 when the rule gives none.
                if (effects.Count == 0)
                {
                    continue;
                }
                trigger = new CharacterTriggerData(
                    (CharacterTriggerData.Trigger)
                        (rule.trigger ?? 0),
                    effects[0]);
                Set(trigger, "effects", effects);
            }
            Set(trigger, "descriptionKey", "");
            upgrade.GetCharacterTriggerUpgrades().Add(trigger);
        }

        // A non-blank abilityTemplateId takes precedence over sourceAbility. A template that is
        // not a unit ability is ignored.
        var abilityTemplate = !string.IsNullOrWhiteSpace(
                definition.abilityTemplateId)
            ? allData?.FindCardData(definition.abilityTemplateId)
            : definition.sourceAbility
                ? source.GetUnitAbilityCardData()
                : null;
        if (abilityTemplate != null && abilityTemplate.IsUnitAbility())
        {
            var replacementAbility = abilityTemplate;
            // Without ability effect patches the template itself is used, shared and unchanged,
            // and the name and text overrides below are not applied.
            if (definition.abilityEffects.Count > 0)
            {
                replacementAbility = UnityEngine.Object.Instantiate(
                    abilityTemplate);
                // The instantiated copy gets an id derived from the upgrade id and is cached in
                // NestedAbilities, so FindCardData can resolve it through LoadEssenceAbilities.
                var clonedId = AbilityPrefix
                    + Uri.EscapeDataString(upgrade.GetID());
                AccessTools.Field(typeof(GameData), "id")
                    .SetValue(replacementAbility, clonedId);
                var clonedEffects = replacementAbility.GetEffects()
                    .Select(Clone).ToList();
                foreach (var effectPatch in definition.abilityEffects)
                {
                    if (effectPatch.index >= 0
                        && effectPatch.index < clonedEffects.Count)
                    {
                        Patch(
                            clonedEffects[effectPatch.index],
                            effectPatch,
                            allData,
                            upgrade.GetID(),
                            order++);
                    }
                }
                Set(replacementAbility, "effects", clonedEffects);
                if (!string.IsNullOrWhiteSpace(definition.abilityName))
                {
                    var termKey = "DivineWar/Ability/Name/"
                        + definition.cardId;
                    AddTerm(termKey, language => DivineText.ConfiguredForLanguage(
                        "essence.entry." + definition.cardId
                        + ".abilityName",
                        language,
                        definition.abilityName)!);
                    Set(replacementAbility, "nameKey", termKey);
                }
                if (!string.IsNullOrWhiteSpace(definition.abilityText))
                {
                    var termKey = "DivineWar/Ability/Text/"
                        + definition.cardId;
                    AddTerm(termKey, language => DivineText.ConfiguredForLanguage(
                        "essence.entry." + definition.cardId
                        + ".abilityText",
                        language,
                        definition.abilityText)!);
                    Set(replacementAbility,
                        "overrideDescriptionKey",
                        termKey);
                }
                NestedAbilities[clonedId] = replacementAbility;
            }
            Set(upgrade, "unitAbilityUpgrade", replacementAbility);
            // The flag is the inverse of replaceAbility, so an ability is added next to the
            // existing one unless the definition asks to replace it.
            Set(
                upgrade,
                "doNotReplaceExistingUnitAbility",
                !definition.replaceAbility);
        }

        if (!string.IsNullOrWhiteSpace(definition.cardText))
        {
            var termKey = "DivineWar/Essence/" + definition.cardId;
            var textKey = "essence.entry." + definition.cardId
                + ".cardText";
            // For each game language, the card text is built from a translation for that language
            // when one exists. Otherwise the configured zh-CN text is used.
            AddTerm(termKey, language =>
            {
                var translated = DivineText.Translation(
                    textKey,
                    language);
                var configured = translated
                    ?? DivineText.ConfiguredForLanguage(
                            textKey,
                            "zh-CN",
                            definition.cardText!);
                var languageSource = LocalizationUtil
                    .GetMainLanguageSource();
                // The language index matches the text's language: zh-CN when there was no
                // translation. That way, status names inserted into the template come from the
                // same language as the surrounding text.
                var languageIndex = languageSource.GetLanguageIndexFromCode(
                    translated == null
                        ? "zh-CN"
                        : language,
                    false,
                    false);
                return EssenceTextFormatter.Format(EssenceDescriptionText
                    .Template(configured, upgrade,
                        status =>
                        {
                            // A status tooltip key ending in "_CardTooltipText" is turned into its
                            // card text term. For example, "X_CardTooltipText" becomes
                            // "X_CardText". The lambda returns null if the key lacks that suffix,
                            // the language index is negative, or the term has no entry at that
                            // index.
                            var key = StatusEffectManager
                                .GetLocalizedCardTooltipTextKey(
                                    status);
                            const string suffix = "_CardTooltipText";
                            if (languageIndex < 0
                                || !key.EndsWith(
                                    suffix,
                                    StringComparison.Ordinal))
                            {
                                return null;
                            }
                            var cardTermKey = key[..^suffix.Length]
                                + "_CardText";
                            var term = languageSource.GetTermData(
                                cardTermKey);
                            var translations =
                                term?.Languages;
                            return translations != null
                                   && translations.Length > languageIndex
                                ? term!.GetTranslation(
                                    languageIndex)
                                : null;
                        }));
            });
            Set(upgrade, "upgradeDescriptionKey", termKey);
            Set(upgrade, "showUpgradeDescriptionOnCards", true);
        }
    }

    /// <summary>
    /// The method reuses the term if it exists and otherwise adds it. It resizes the term to the
    /// current language count and overwrites every language's text with the value computed from
    /// that language's code, so repeated calls replace earlier text.
    /// </summary>
    private static void AddTerm(string key, Func<string, string> value)
    {
        var source = LocalizationUtil.GetMainLanguageSource();
        var term = source.GetTermData(key)
                   ?? source.AddTerm(key, eTermType.Text);
        term.SetNumLanguages(source.mLanguages.Count);
        for (var i = 0; i < source.mLanguages.Count; i++)
        {
            term.Languages[i] = value(source.mLanguages[i].Code);
        }
    }

    private static T Clone<T>(T source) where T : class =>
        source == null ? null! : (T)CloneMethod.Invoke(source, null)!;

    internal static void RemoveSpikedriverSummons(
        CardStateModifiers modifiers)
    {
        // Triggers are walked backwards so that RemoveAt does not shift entries not yet visited.
        foreach (var upgrade in modifiers.GetCardUpgrades())
        {
            var triggers = upgrade.GetTriggerUpgrades();
            for (var t = triggers.Count - 1; t >= 0; t--)
            {
                var trigger = triggers[t];
                var effects = trigger.GetEffects();
                var kept = effects
                    .Where(effect => effect.GetEffectStateType()
                        != typeof(EssenceSummonSpikedriverEffect))
                    .ToList();
                if (kept.Count == effects.Count)
                {
                    continue;
                }
                // A trigger left with no effects is removed. One with only some effects removed is
                // replaced by a clone holding the kept list, so the original trigger's shared list
                // is left untouched.
                if (kept.Count == 0)
                {
                    triggers.RemoveAt(t);
                }
                else
                {
                    var slimmed = Clone(trigger);
                    Set(slimmed, "effects", kept);
                    triggers[t] = slimmed;
                }
            }
        }
    }

    /// <summary>
    /// Each optional patch field overwrites one effect field; unset fields leave the effect as it
    /// was. The order matters: a non-empty statuses list replaces the single status, and the
    /// single-card pool below replaces any pool built from poolCardIds.
    /// </summary>
    private static void Patch(
        CardEffectData effect,
        EssenceEffectSpec patch,
        AllGameData allData,
        string parentId,
        int sequence)
    {
        if (!string.IsNullOrWhiteSpace(patch.effect))
        {
            Set(effect, "effectStateName", patch.effect!);
        }
        if (patch.targetMode is int targetMode)
        {
            Set(effect, "targetMode", (TargetMode)targetMode);
        }
        if (patch.team is int team)
        {
            Set(effect, "targetTeamType", (Team.Type)team);
        }
        if (patch.amount is int amount)
        {
            Set(effect, "paramInt", amount);
        }
        if (patch.additionalAmount is int additionalAmount)
        {
            Set(effect, "additionalParamInt", additionalAmount);
        }
        if (patch.multiplier is float multiplier)
        {
            Set(effect, "paramMultiplier", multiplier);
        }
        if (!string.IsNullOrWhiteSpace(patch.status))
        {
            Set(effect, "paramStatusEffects",
                new[]
                {
                    new StatusEffectStackData
                    {
                        statusId = patch.status!,
                        count = patch.statusCount ?? 1
                    }
                });
        }
        if (patch.statuses.Count > 0)
        {
            Set(effect, "paramStatusEffects",
                patch.statuses.Select(status => new StatusEffectStackData
                {
                    statusId = status.id!,
                    count = status.count
                }).ToArray());
        }
        if (!string.IsNullOrWhiteSpace(patch.characterId))
        {
            Set(
                effect,
                "paramCharacterData",
                allData.FindCharacterData(patch.characterId!));
        }
        if (!string.IsNullOrWhiteSpace(patch.cardId))
        {
            Set(effect, "paramCardData",
                allData.FindCardData(patch.cardId!));
        }
        if (!string.IsNullOrWhiteSpace(patch.upgradeId))
        {
            Set(
                effect,
                "paramCardUpgradeData",
                allData.FindCardUpgradeData(patch.upgradeId!));
        }
        // A fresh CardPool is filled through its private list. Ids that do not resolve are
        // skipped, so the pool can end up empty.
        if (patch.poolCardIds.Count > 0)
        {
            var pool = ScriptableObject.CreateInstance<CardPool>();
            var list = (IList<CardData>)AccessTools
                .Field(typeof(CardPool), "cardDataList")
                .GetValue(pool);
            foreach (var id in patch.poolCardIds)
            {
                var card = allData.FindCardData(id);
                if (card != null)
                {
                    list.Add(card);
                }
            }
            Set(effect, "paramCardPool", pool);
        }
        if (patch.paramBool.HasValue)
        {
            Set(effect, "paramBool", patch.paramBool.Value);
        }
        // This applies only when this patch names CardEffectAddBattleCard as its effect, not when
        // the effect already had that name.
        if (!string.IsNullOrWhiteSpace(patch.cardId)
            && patch.effect == "CardEffectAddBattleCard")
        {
            var card = allData.FindCardData(patch.cardId!);
            if (card != null)
            {
                var pool = ScriptableObject.CreateInstance<CardPool>();
                ((IList<CardData>)AccessTools.Field(
                        typeof(CardPool),
                        "cardDataList")
                    .GetValue(pool)).Add(card);
                Set(effect, "paramCardPool", pool);
            }
        }
        // The effect's upgrade is copied with Instantiate before changes, so the shared asset
        // keeps its bonuses. If the effect has no upgrade, these fields are ignored.
        if (patch.upgradeAttack != null
            || patch.upgradeHealth != null
            || !string.IsNullOrWhiteSpace(patch.upgradeStatus))
        {
            var original = effect.GetParamCardUpgradeData();
            if (original != null)
            {
                var upgrade = UnityEngine.Object.Instantiate(original);
                if (patch.upgradeAttack is int attack)
                {
                    Set(upgrade, "bonusDamage", attack);
                }
                if (patch.upgradeHealth is int health)
                {
                    Set(upgrade, "bonusHP", health);
                }
                if (!string.IsNullOrWhiteSpace(patch.upgradeStatus))
                {
                    // The status override replaces all of the copy's status effect upgrades with
                    // one stack, defaulting to a count of 1.
                    upgrade.GetStatusEffectUpgrades().Clear();
                    upgrade.GetStatusEffectUpgrades().Add(
                        new StatusEffectStackData
                        {
                            statusId = patch.upgradeStatus!,
                            count = patch.upgradeStatusCount ?? 1
                        });
                }
                // The parent id is escaped, which also escapes any '|' it contains. This keeps the
                // last '|' as the separator that TryResolveNested splits on. For example, parent
                // "a b" with sequence 2 gives the prefix followed by "a%20b|2".
                var id = NestedPrefix
                    + Uri.EscapeDataString(parentId)
                    + "|"
                    + sequence;
                AccessTools.Field(typeof(GameData), "id")
                    .SetValue(upgrade, id);
                NestedUpgrades[id] = upgrade;
                Set(effect, "paramCardUpgradeData", upgrade);
            }
        }
    }

    /// <summary>
    /// The field is looked up on the target's runtime type, so the field name must exist for that
    /// type.
    /// </summary>
    private static void Set(object target, string field, object value)
    {
        AccessTools.Field(target.GetType(), field).SetValue(target, value);
    }

    /// <summary>
    /// The method returns false only for ids without the nested prefix. Any prefixed id returns
    /// true, even when the upgrade is still null after the lookup.
    /// </summary>
    internal static bool TryResolveNested(
        string id,
        AllGameData data,
        out CardUpgradeData upgrade)
    {
        upgrade = null!;
        if (id == null || !id.StartsWith(NestedPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        if (NestedUpgrades.TryGetValue(id, out upgrade))
        {
            return true;
        }
        // The text before the last '|' is the escaped parent upgrade id. It is unescaped and
        // passed to GetOrCreate, and then the cache is read again.
        var payload = id[NestedPrefix.Length..];
        var split = payload.LastIndexOf('|');
        if (split < 0)
        {
            return true;
        }
        GetOrCreate(
            Uri.UnescapeDataString(payload[..split]),
            data,
            null,
            null);
        NestedUpgrades.TryGetValue(id, out upgrade);
        return true;
    }

    /// <summary>
    /// This follows the same rules as TryResolveNested: true for any id with the ability prefix,
    /// even if the ability stays null. The whole remainder of the id is the parent upgrade id.
    /// </summary>
    internal static bool TryResolveAbility(
        string id,
        AllGameData data,
        out CardData ability)
    {
        ability = null!;
        if (id == null || !id.StartsWith(AbilityPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        if (NestedAbilities.TryGetValue(id, out ability))
        {
            return true;
        }
        GetOrCreate(
            Uri.UnescapeDataString(
                id[AbilityPrefix.Length..]),
            data,
            null,
            null);
        NestedAbilities.TryGetValue(id, out ability);
        return true;
    }
}

[HarmonyLib.HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindCardData),
    typeof(string))]
internal static class LoadEssenceAbilities
{
    /// <summary>
    /// For ids without the ability prefix, the prefix returns true so the original lookup runs. For
    /// prefixed ids, the original is skipped and the cached or rebuilt ability, possibly null, is
    /// returned.
    /// </summary>
    private static bool Prefix(AllGameData __instance, string id,
        ref CardData __result)
    {
        if (!EssenceMechanics.TryResolveAbility(id, __instance, out var ability))
        {
            return true;
        }
        __result = ability;
        return false;
    }
}
