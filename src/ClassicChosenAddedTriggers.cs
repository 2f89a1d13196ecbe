/*
 * Builds a new trigger list for a generated Chosen: the native list copied, then one trigger per
 * configured added-trigger row, in row order. Each row's trigger is created once and cached weakly
 * by row object, so its description key, text and effect are fixed by the first call and reused
 * afterward. Create fills private fields of CardEffectData and CharacterTriggerData by reflection
 * and registers a per-language description whose {0} is the stack count, or the amount when no
 * status is given.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DivineWar;

// A generated non-boss Chosen gets custom trigger rows from the settings
// layer. Add-only: native triggers are kept and the added ones are appended.

static class ClassicChosenAddedTriggers
{
    static readonly FieldInfo Target = AccessTools.Field(typeof(CardEffectData), "targetMode");
    static readonly FieldInfo Amount = AccessTools.Field(typeof(CardEffectData), "paramInt");
    static readonly FieldInfo Description = AccessTools.Field(typeof(CharacterTriggerData), "descriptionKey");
    static readonly ConditionalWeakTable<ChosenSettings.AddedTrigger, CharacterTriggerData> Cache = new();

    internal static IReadOnlyList<CharacterTriggerData> Apply(CharacterData unit, SaveManager save,
        IReadOnlyList<CharacterTriggerData> original)
    {
        var preview = EnemyShardPreview.ForUnit(unit);
        // A unit under preview follows the preview's mode; otherwise a classic divine save or a
        // logbook unit qualifies.
        if (!(preview != null ? preview.Mode == DivineRunMode.DivineClassic :
                SaveSlot.IsClassicDivine(save) || ChosenBaseStats.IsLogbookUnit(unit)) ||
            !ClassicChosenCatalog.IsGenerated(unit.GetID()) ||
            !Plugin.Settings.Chosen.AddedTriggers.TryGetValue(unit.GetAssetKey(), out var rules)) return original;
        var triggers = new List<CharacterTriggerData>(original);
        for (int i = 0; i < rules.Count; i++)
        {
            var key = "tch.divinewar.chosen.trigger." + unit.GetID() + "." + i;
            var textKey = "enemy.trigger." + unit.GetAssetKey() + "." + i;
            // The key arguments matter only when the row is first seen; later calls return the
            // cached trigger.
            triggers.Add(Cache.GetValue(rules[i], rule => Create(rule, key, textKey)));
        }
        return triggers;
    }

    static CharacterTriggerData Create(ChosenSettings.AddedTrigger rule, string key, string textKey)
    {
        // Zero stacks means the effect carries no status.
        var status = rule.Stacks == 0 ? null : new StatusEffectStackData { statusId = rule.Status, count = rule.Stacks };
        var effect = new CardEffectData(rule.Effect, null, (Team.Type)(byte)rule.TargetTeam, status);
        Target.SetValue(effect, (TargetMode)(byte)rule.TargetMode);
        Amount.SetValue(effect, rule.Amount);
        var trigger = new CharacterTriggerData((CharacterTriggerData.Trigger)rule.Kind, effect);
        string count = (rule.Stacks == 0 ? rule.Amount : rule.Stacks).ToString(CultureInfo.InvariantCulture);
        // Chinese language codes fall back to the row's Chinese text, all others to its English
        // text.
        ClassicDivinityBattle.RegisterText(key, language => DivineText.ForLanguage(textKey, language,
            language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? rule.Chinese : rule.English)
            .Replace("{0}", count));
        Description.SetValue(trigger, key);
        return trigger;
    }
}
