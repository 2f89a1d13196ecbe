/*
 * Registers upgrade stones with AllGameData as both card upgrades and enhancers. For each catalog
 * spec that is not native, Ensure takes a CardUpgradeData from UpgradeStoneService.Resolve and an
 * EnhancerData built here, and appends both to the game data's private lists. The
 * GetAllEnhancerData and GetAllCardUpgradeData postfixes trigger Ensure, and the FindEnhancerData
 * prefix answers ids with the enhancer prefix directly through Resolve. An enhancer id keeps the
 * stone id's suffix under a different prefix, so the spec can be decoded back from the enhancer
 * id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DivineWar
{
    internal static class UpgradeStoneRegistry
    {
        /// <summary>
        /// An enhancer id is this prefix plus the part of the stone id after
        /// "tch.divinewar.stone.v1|".
        /// </summary>
        internal const string EnhancerPrefix = "tch.divinewar.stoneEnhancer.v1|";
        /// <summary>
        /// Holds registration state per AllGameData without keeping that instance alive.
        /// </summary>
        private static readonly ConditionalWeakTable<AllGameData, Registration> Registrations = new ConditionalWeakTable<AllGameData, Registration>();
        /// <summary>
        /// Cache keyed only by id and shared across all AllGameData instances.
        /// </summary>
        private static readonly Dictionary<string, EnhancerData> Enhancers = new Dictionary<string, EnhancerData>();

        /// <summary>
        /// Building makes a nested Ensure on the same instance return at once. Ready stops repeat
        /// work, and ReportedFailure limits error logging to one report per instance.
        /// </summary>
        private sealed class Registration { internal bool Building, Ready, ReportedFailure; }

        /// <summary>
        /// Adds a mask limited to spells or monsters according to the spec, excluding unplayable
        /// cards and cards with the spec's own trait. Specs with positive magicPower also take the
        /// native magic-power filters, which can throw.
        /// </summary>
        internal static void AddTargetFilters(CardUpgradeData upgrade, UpgradeStoneSpec spec, AllGameData all)
        {
            var target = ScriptableObject.CreateInstance<CardUpgradeMaskData>();
            target.name = "DivineWarStoneTarget_" + spec.key;
            Set(typeof(CardUpgradeMaskData), target, "cardType", spec.IsSpell ? CardType.Spell : CardType.Monster);
            var excluded = new List<string> { "CardTraitUnplayable" };
            if (spec.Trait != null) excluded.Add(spec.Trait);
            Set(typeof(CardUpgradeMaskData), target, "excludedCardTraits", excluded);
            upgrade.GetFilters().Add(target);
            if (spec.magicPower > 0) upgrade.GetFilters().AddRange(NativeMagicPowerFilters(all));
        }

        // Uses the target filters of the native magic-power stone; fails when they are unavailable.
        private static List<CardUpgradeMaskData> NativeMagicPowerFilters(AllGameData all)
        {
            var native = all.FindEnhancerDataByName("SoulSavior_SpellMagicPower")
                ?? all.FindEnhancerDataByName("SpellMagicPower");
            // Takes the card upgrade from the first effect that has one.
            var upgrade = native == null ? null : native.GetEffects().Select(e => e.GetParamCardUpgradeData()).FirstOrDefault(u => u != null);
            if (upgrade == null || upgrade.GetFilters().Count == 0)
                throw new InvalidDataException("Native magic-power stone and its target filters are unavailable.");
            return upgrade.GetFilters();
        }

        internal static void Ensure(AllGameData all)
        {
            if (all == null) return;
            var registration = Registrations.GetValue(all, _ => new Registration());
            if (registration.Building || registration.Ready) return;
            registration.Building = true;
            try
            {
                var upgrades = Plugin.Field<List<CardUpgradeData>>(all, "cardUpgradeDatas");
                var enhancers = Plugin.Field<List<EnhancerData>>(all, "enhancerDatas");
                // Native and native-pool specs are skipped, because Resolve refuses them.
                foreach (var spec in UpgradeStoneService.Catalog.Where(s => s.effect != "native" && s.effect != "native-pool"))
                {
                    var upgrade = UpgradeStoneService.Resolve(spec.Encode(), all);
                    var enhancer = Resolve(EnhancerId(spec), all);
                    // Both adds check for an existing id first, so a retry after a partial failure
                    // does not add duplicates.
                    if (!upgrades.Any(u => u != null && u.GetID() == upgrade.GetID())) upgrades.Add(upgrade);
                    if (!enhancers.Any(e => e != null && e.GetID() == enhancer.GetID())) enhancers.Add(enhancer);
                }
                registration.Ready = true;
            }
            catch (Exception e)
            {
                // A failure is not cached, so a later call retries the registration.
                if (!registration.ReportedFailure) { Plugin.Error(e); registration.ReportedFailure = true; }
            }
            finally { registration.Building = false; }
        }

        /// <summary>
        /// For example, stone id "tch.divinewar.stone.v1|X" gives enhancer id
        /// "tch.divinewar.stoneEnhancer.v1|X".
        /// </summary>
        internal static string EnhancerId(UpgradeStoneSpec spec) =>
            EnhancerPrefix + spec.Encode().Substring("tch.divinewar.stone.v1|".Length);

        // Builds and caches an enhancer that applies the stone's card upgrade.
        internal static EnhancerData Resolve(string id, AllGameData all)
        {
            // A cached null is not returned; the enhancer is rebuilt instead.
            if (Enhancers.TryGetValue(id, out var cached) && cached != null) return cached;
            // Reverses EnhancerId to rebuild the stone id, then decodes the spec from it.
            var spec = UpgradeStoneSpec.Decode("tch.divinewar.stone.v1|" + id.Substring(EnhancerPrefix.Length));
            if (spec.effect == "native" || spec.effect == "native-pool")
                throw new InvalidDataException("Native stones already have native enhancer definitions.");
            var upgrade = UpgradeStoneService.Resolve(spec.Encode(), all);
            var data = ScriptableObject.CreateInstance<EnhancerData>();
            data.name = "DivineWarStoneEnhancer_" + spec.key;
            Set(typeof(GameData), data, "id", id);
            Set(typeof(RelicData), data, "nameKey", upgrade.GetUpgradeTitleKey());
            Set(typeof(RelicData), data, "descriptionKey", upgrade.GetUpgradeDescriptionKey());
            Set(typeof(RelicData), data, "icon", upgrade.GetUpgradeIcon());
            Set(typeof(RelicData), data, "iconSmall", upgrade.GetUpgradeIcon());
            Set(typeof(RelicData), data, "relicLoreTooltipKeys", new List<string>());
            var effect = new RelicEffectData();
            // Fills each null array or List field of the new effect with an empty instance, so
            // readers of these collections never meet null.
            foreach (var field in typeof(RelicEffectData).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (field.GetValue(effect) != null) continue;
                if (field.FieldType.IsArray) field.SetValue(effect, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    field.SetValue(effect, Activator.CreateInstance(field.FieldType));
            }
            Set(typeof(RelicEffectData), effect, "relicEffectClassName", "RelicEffectCardUpgrade");
            Set(typeof(RelicEffectData), effect, "paramCardType", spec.IsSpell ? CardType.Spell : CardType.Monster);
            Set(typeof(RelicEffectData), effect, "paramCharacterSubtype", "SubtypesData_None");
            Set(typeof(RelicEffectData), effect, "paramInt", 1);
            Set(typeof(RelicEffectData), effect, "paramCardUpgradeData", upgrade);
            Set(typeof(RelicData), data, "effects", new List<RelicEffectData> { effect });
            // A pool name ending in "1" gives Common rarity; any other pool gives Rare.
            Set(typeof(EnhancerData), data, "rarity", spec.pool.EndsWith("1", StringComparison.Ordinal) ? CollectableRarity.Common : CollectableRarity.Rare);
            Set(typeof(EnhancerData), data, "numCardsToShowInUpgradeScreen", -1);
            // The cached enhancer is returned for later calls with any AllGameData.
            Enhancers[id] = data;
            return data;
        }

        /// <summary>
        /// AccessTools.Field is given the declaring type, so fields declared on base classes such
        /// as GameData and RelicData can be set on the derived object.
        /// </summary>
        private static void Set(Type type, object target, string field, object value) =>
            AccessTools.Field(type, field).SetValue(target, value);
    }

    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.GetAllEnhancerData))]
    internal static class RegisterDivineStoneEnhancers
    {
        /// <summary>
        /// Each call is a quick return once the registration for this instance is Ready.
        /// </summary>
        static void Postfix(AllGameData __instance) => UpgradeStoneRegistry.Ensure(__instance);
    }

    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.GetAllCardUpgradeData))]
    internal static class RegisterDivineStoneUpgrades
    {
        static void Postfix(AllGameData __instance) => UpgradeStoneRegistry.Ensure(__instance);
    }

    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindEnhancerData))]
    internal static class LoadDivineStoneEnhancer
    {
        /// <summary>
        /// Ids with the enhancer prefix bypass the native lookup entirely. All other ids, and null,
        /// go to the native lookup.
        /// </summary>
        static bool Prefix(AllGameData __instance, string id, ref EnhancerData __result)
        {
            if (id == null || !id.StartsWith(UpgradeStoneRegistry.EnhancerPrefix, StringComparison.Ordinal)) return true;
            __result = UpgradeStoneRegistry.Resolve(id, __instance); return false;
        }
    }
}
