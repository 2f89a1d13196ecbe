/*
 * Swaps enemy relics and the Stronger Bosses covenant effects for tuned copies while
 * ClassicBossStats.IsActive holds. Tune looks up rules by the relic's asset key, builds changed
 * effects through TuneEffects and TuneEffect, and caches each copy in EnemyEffectAssets.Copies
 * under a key made from relic, rules and shard count. Harmony patches apply it at battle setup, in
 * scenario and titan trial previews, and in logbook text. For the covenant, the Initialize
 * postfixes record which effect index each live effect object came from, so the trigger and stack
 * patches can find that index's rule later. Copies are made only on change; otherwise the same
 * object comes back, and callers test this with ReferenceEquals.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DivineWar;

// Custom enemy relic and Stronger Boss tuning for forced Chosen enemies.
internal static class ClassicBossRelics
{
    /// <summary>
    /// Asset key of the covenant whose effects are tuned; the same string also keys that covenant's
    /// rules in Plugin.Settings.Chosen.Relics.
    /// </summary>
    const string StrongerBosses = "Covenant04_StrongerBosses";
    /// <summary>
    /// Weakly keyed by live effect objects, so entries disappear with the effect;
    /// ConditionalWeakTable.Add throws on an existing key, which is why TrackCovenantEffect removes
    /// first.
    /// </summary>
    static readonly ConditionalWeakTable<RelicEffectBase, CovenantEffect> CovenantEffects = new();
    /// <summary>
    /// Lets the AddTrigger prefix recognise trigger data that a tracked covenant effect handed out.
    /// </summary>
    static readonly ConditionalWeakTable<CharacterTriggerData, CovenantEffect> CovenantTriggers = new();
    static readonly FieldInfo RelicEffects = AccessTools.Field(typeof(RelicData), "effects");
    static readonly FieldInfo EffectTriggers = AccessTools.Field(typeof(RelicEffectData), "triggers");
    static readonly FieldInfo EffectStatuses = AccessTools.Field(typeof(RelicEffectData), "paramStatusEffects");
    /// <summary>
    /// Every tunable numeric field, int and float, resolved once; TuneEffect indexes it by rule
    /// key, so a rule naming any other field throws KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<string, FieldInfo> Fields = EnemyUnitProfile.RelicIntFields.Concat(EnemyUnitProfile.RelicFloatFields)
        .ToDictionary(@field => @field, @field => AccessTools.Field(typeof(RelicEffectData), @field), StringComparer.Ordinal);

    /// <summary>
    /// A relic with no rules comes back unchanged. When no effect changes, nothing is cached and
    /// the check repeats on the next call.
    /// </summary>
    static RelicData Tune(RelicData relic, SaveManager save)
    {
        if (relic == null || !Plugin.Settings.Chosen.Relics.TryGetValue(relic.GetAssetKey(), out var rules)) return relic;
        int shards = ChosenBaseStats.Shards(save);
        var key = EnemyEffectAssets.Key(relic, rules, shards);
        // Same relic, rules and shard count reuse one copy instead of creating a new asset per
        // call.
        if (EnemyEffectAssets.Copies.TryGetValue(key, out var made)) return (RelicData)made;
        var effects = TuneEffects(relic, rules, shards);
        if (effects == null) return relic;
        var tuned = CopyWithEffects(relic, effects);
        EnemyEffectAssets.Copies.Add(key, tuned);
        return tuned;
    }

    /// <summary>
    /// Rules are keyed by effect index; indices past the end are skipped. The list is copied on the
    /// first change only, and null means nothing changed. Example: three effects and a rule for
    /// index 1 that changes it give a three-item copy with only slot 1 replaced.
    /// </summary>
    static List<RelicEffectData> TuneEffects(RelicData relic, Dictionary<int, EnemyUnitProfile.RelicRule> rules, int shards)
    {
        var source = relic.GetEffects();
        List<RelicEffectData> copy = null;
        foreach (var item in rules)
        {
            if (item.Key >= source.Count) continue;
            var effect = source[item.Key];
            // A null Kind matches any effect; otherwise the effect's class or state name must
            // equal it.
            if (item.Value.Kind != null && item.Value.Kind != effect.GetEffectClassOrStateName()) continue;
            var tuned = TuneEffect(effect, item.Value, shards);
            if (ReferenceEquals(effect, tuned)) continue;
            copy ??= new List<RelicEffectData>(source);
            copy[item.Key] = tuned;
        }
        return copy;
    }

    /// <summary>
    /// The copy's private effects field is set to the given list itself, not a copy of it.
    /// </summary>
    static T CopyWithEffects<T>(T relic, List<RelicEffectData> effects) where T : RelicData
    {
        var tuned = EnemyEffectAssets.Copy(relic);
        RelicEffects.SetValue(tuned, effects);
        return tuned;
    }

    internal static CovenantData TuneLogbookCovenant(CovenantData covenant, EnemyShardPreview preview)
    {
        // Only logbook previews at covenant level 4 or higher on the Stronger Bosses covenant are
        // tuned.
        if (covenant == null || preview.Covenant < 4 || covenant.GetAssetKey() != StrongerBosses ||
            !Plugin.Settings.Chosen.Relics.TryGetValue(StrongerBosses, out var rules)) return covenant;
        var source = covenant.GetEffects();
        List<RelicEffectData> copy = null;
        foreach (var item in rules)
        {
            if (item.Key >= source.Count) continue;
            var effect = source[item.Key];
            var kind = effect.GetEffectClassOrStateName();
            // Unlike TuneEffects, Kind must match exactly here, so a rule without a Kind is
            // skipped.
            if (kind != item.Value.Kind) continue;
            // Only effects whose character parameters include the previewed unit, compared by ID,
            // apply to this preview.
            if (!effect.GetParamCharacters().Any(unit => unit != null && unit.GetID() == preview.Unit.GetID())) continue;
            var tuned = TuneEffect(effect, item.Value, preview.Shards);
            // Spawn statuses go into ExtraStacks even when tuning left the effect unchanged.
            if (kind == nameof(RelicEffectAddStatusEffectOnSpawn))
                preview.ExtraStacks.AddRange(tuned.GetParamStatusEffects());
            if (ReferenceEquals(effect, tuned)) continue;
            copy ??= new List<RelicEffectData>(source);
            copy[item.Key] = tuned;
        }
        // The copy is both returned and kept on the preview.
        return copy == null ? covenant : preview.CovenantCopy = CopyWithEffects(covenant, copy);
    }

    /// <summary>
    /// Runs three passes (numeric fields, triggers, statuses) and clones the effect at most once,
    /// on the first difference; with no difference the original object is returned.
    /// </summary>
    static RelicEffectData TuneEffect(RelicEffectData effect, EnemyUnitProfile.RelicRule rule, int shards)
    {
        RelicEffectData effectCopy = null;
        foreach (var change in rule.Values)
        {
            var field = Fields[change.Key];
            var current = field.GetValue(effect);
            var value = change.Value.At(shards);
            // Boxing as the field's own type makes Equals compare like with like; a boxed int
            // never equals a boxed float.
            object tuned = field.FieldType == typeof(int) ? (object)(int)value : (float)value;
            if (tuned.Equals(current)) continue;
            effectCopy ??= EnemyUnitTriggers.Clone(effect);
            field.SetValue(effectCopy, tuned);
        }
        var triggers = effect.GetTriggers();
        var tunedTriggers = EnemyUnitTriggers.Apply(triggers, rule.Triggers, false, shards);
        // A same-instance result from Apply counts as no change.
        if (!ReferenceEquals(triggers, tunedTriggers))
        {
            effectCopy ??= EnemyUnitTriggers.Clone(effect);
            // The triggers field is given a fresh List built from the result.
            EffectTriggers.SetValue(effectCopy, tunedTriggers.ToList());
        }
        var statuses = effect.GetParamStatusEffects();
        var tunedStatuses = ChosenStartingStatuses.Apply(statuses, rule.Statuses, shards, true);
        if (!ReferenceEquals(statuses, tunedStatuses))
        {
            effectCopy ??= EnemyUnitTriggers.Clone(effect);
            EffectStatuses.SetValue(effectCopy, tunedStatuses);
        }
        return effectCopy ?? effect;
    }

    /// <summary>
    /// The array is cloned on the first changed slot, so the caller's array is never written.
    /// </summary>
    static RelicData[] TuneArray(RelicData[] relics, SaveManager save)
    {
        if (relics == null || !ClassicBossStats.IsActive(save)) return relics;
        RelicData[] copy = null;
        for (int i = 0; i < relics.Length; i++)
        {
            var tuned = Tune(relics[i], save);
            if (ReferenceEquals(tuned, relics[i])) continue;
            copy ??= (RelicData[])relics.Clone();
            copy[i] = tuned;
        }
        return copy == null ? relics : copy;
    }

    sealed class CovenantEffect
    {
        /// <summary>
        /// Position of the source data in the covenant's effect list; this is the key into the
        /// covenant rules.
        /// </summary>
        public int Index;
        /// <summary>
        /// Trigger list of the source data, captured at Initialize.
        /// </summary>
        public IReadOnlyList<CharacterTriggerData> Triggers;
    }

    static void TrackCovenantEffect(RelicEffectBase effect, RelicData relic, RelicEffectData data)
    {
        // Clears any mapping left from an earlier Initialize of the same object, even when the
        // relic turns out not to be the covenant.
        CovenantEffects.Remove(effect);
        if (relic == null || relic.GetAssetKey() != StrongerBosses) return;
        var effects = relic.GetEffects();
        for (int i = 0; i < effects.Count; i++)
        {
            // The source data is found by reference to recover its index; if it is not among the
            // relic's effects, nothing is recorded.
            if (!ReferenceEquals(effects[i], data)) continue;
            var source = new CovenantEffect { Index = i, Triggers = data.GetTriggers() };
            CovenantEffects.Add(effect, source);
            if (effect is RelicEffectAddTrigger)
                foreach (var trigger in source.Triggers) CovenantTriggers.GetValue(trigger, _ => source);
            return;
        }
    }

    static EnemyUnitProfile.RelicRule CovenantRule(CovenantEffect effect, SaveManager save)
    {
        // Null unless the run is active, ascension is at least 4 and a rule exists for this
        // effect's index.
        return ClassicBossStats.IsActive(save) && save.GetAscensionLevel() >= 4 &&
            Plugin.Settings.Chosen.Relics.TryGetValue(StrongerBosses, out var rules) &&
            rules.TryGetValue(effect.Index, out var rule) ? rule : null;
    }

    [HarmonyPatch(typeof(CompendiumEnemyDetailsUI), nameof(CompendiumEnemyDetailsUI.GetCharacterSinDetails))]
    static class LogbookSin
    {
        /// <summary>
        /// Puts the tuned relic's name and description into the logbook sin text. The temporary
        /// copy is destroyed in finally so the Unity object does not outlive the string.
        /// </summary>
        static void Postfix(CharacterState characterState, ref string __result)
        {
            var character = characterState.GetSourceCharacterData();
            var preview = EnemyShardPreview.ForUnit(character);
            if (preview?.Mode != DivineRunMode.DivineClassic) return;
            var relic = character.GetEnemyRelicData();
            if (relic == null || !Plugin.Settings.Chosen.Relics.TryGetValue(relic.GetAssetKey(), out var rules)) return;
            var effects = TuneEffects(relic, rules, preview.Shards);
            if (effects == null) return;
            var tuned = CopyWithEffects(relic, effects);
            try { __result = tuned.GetName() + Environment.NewLine + tuned.GetDescription() + Environment.NewLine; }
            finally { UnityEngine.Object.Destroy(tuned); }
        }
    }

    [HarmonyPatch(typeof(RelicEffectAddTrigger), nameof(RelicEffectAddTrigger.Initialize))]
    static class CovenantTriggerSource
    {
        static void Postfix(RelicEffectAddTrigger __instance, RelicData relicData, RelicEffectData relicEffectData) =>
            TrackCovenantEffect(__instance, relicData, relicEffectData);
    }
    [HarmonyPatch(typeof(RelicEffectAddStatusEffectOnSpawn), nameof(RelicEffectAddStatusEffectOnSpawn.Initialize))]
    static class CovenantStatusSource
    {
        static void Postfix(RelicEffectAddStatusEffectOnSpawn __instance, RelicData relicData, RelicEffectData relicEffectData) =>
            TrackCovenantEffect(__instance, relicData, relicEffectData);
    }

    [HarmonyPatch(typeof(CharacterState), nameof(CharacterState.AddTrigger))]
    static class ApplyCovenantTrigger
    {
        /// <summary>
        /// Returning true lets AddTrigger run, possibly with a replaced trigger; returning false
        /// drops the trigger. Example: a single-trigger effect whose rule removes that trigger
        /// makes Apply return an empty list, so the hero never gets it.
        /// </summary>
        static bool Prefix(CharacterState __instance, ref CharacterTriggerData triggerData)
        {
            if (__instance.GetTeamType() != Team.Type.Heroes || triggerData == null ||
                !CovenantTriggers.TryGetValue(triggerData, out var effect)) return true;
            var save = __instance.GetSaveManager();
            var rule = CovenantRule(effect, save);
            if (rule?.Kind != nameof(RelicEffectAddTrigger) || rule.Triggers.Count == 0) return true;
            // Only single-trigger sources are tuned, because the replacement is taken from the
            // first slot of the result.
            if (effect.Triggers.Count != 1) return true;
            var tuned = EnemyUnitTriggers.Apply(effect.Triggers, rule.Triggers, false, ChosenBaseStats.Shards(save));
            if (tuned.Count == 0) return false;
            triggerData = tuned[0];
            return true;
        }
    }

    [HarmonyPatch(typeof(RelicEffectAddTrigger), nameof(RelicEffectAddTrigger.GetTriggerData))]
    static class CovenantTriggerPreview
    {
        static void Postfix(RelicEffectAddTrigger __instance, ref List<CharacterTriggerData> __result)
        {
            // Keeps the shown trigger list in line with what the AddTrigger prefix applies in
            // battle.
            if (__result == null || !CovenantEffects.TryGetValue(__instance, out var effect)) return;
            var save = AllGameManagers.Instance?.GetSaveManager();
            var rule = CovenantRule(effect, save);
            if (rule?.Kind != nameof(RelicEffectAddTrigger) || rule.Triggers.Count == 0) return;
            var tuned = EnemyUnitTriggers.Apply(__result, rule.Triggers, false, ChosenBaseStats.Shards(save));
            if (!ReferenceEquals(tuned, __result)) __result = tuned.ToList();
        }
    }

    [HarmonyPatch(typeof(RelicEffectAddStatusEffectOnSpawn), nameof(RelicEffectAddStatusEffectOnSpawn.GetStacksToApply))]
    static class CovenantStartingStacks
    {
        static void Postfix(RelicEffectAddStatusEffectOnSpawn __instance, CharacterState character, StatusEffectStackData statusEffect, ICoreGameManagers coreGameManagers, ref int __result)
        {
            if (character.GetTeamType() != Team.Type.Heroes || !CovenantEffects.TryGetValue(__instance, out var effect)) return;
            var save = coreGameManagers.GetSaveManager();
            var rule = CovenantRule(effect, save);
            // Only statuses listed in the rule get a new count; the value from At is cast to int.
            if (rule?.Kind == nameof(RelicEffectAddStatusEffectOnSpawn) && rule.Statuses.TryGetValue(statusEffect.statusId, out var stacks))
                __result = (int)stacks.At(ChosenBaseStats.Shards(save));
        }
    }

    [HarmonyPatch(typeof(HeroManager), nameof(HeroManager.SetHeroBlessings))]
    static class Battle
    {
        /// <summary>
        /// Replaces the array by ref before the original method runs; ___saveManager is the
        /// manager's private field injected by Harmony.
        /// </summary>
        static void Prefix(ref RelicData[] relicData, SaveManager ___saveManager) => relicData = TuneArray(relicData, ___saveManager);
    }

    /// <summary>
    /// The empty type array selects the parameterless overload.
    /// </summary>
    [HarmonyPatch(typeof(ScenarioData), nameof(ScenarioData.GetEnemyRelicData), new Type[0])]
    static class Preview
    {
        static void Postfix(ScenarioData __instance, ref RelicData[] __result)
        {
            var save = AllGameManagers.Instance?.GetSaveManager();
            // Only the current scenario is tuned, so other scenarios keep their native relics.
            if (ClassicBossStats.IsActive(save) &&
                ReferenceEquals(save.GetCurrentScenarioData(), __instance)) __result = TuneArray(__result, save);
        }
    }

    [HarmonyPatch(typeof(ScenarioData), nameof(ScenarioData.GetTitanTrialSin))]
    static class TitanTrialPreview
    {
        static void Postfix(ScenarioData __instance, ref RelicData __result)
        {
            var save = AllGameManagers.Instance?.GetSaveManager();
            if (ClassicBossStats.IsActive(save) &&
                ReferenceEquals(save.GetCurrentScenarioData(), __instance)) __result = Tune(__result, save);
        }
    }
}
