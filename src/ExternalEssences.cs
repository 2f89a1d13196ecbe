/*
 * Lets one optional external adapter supply essence upgrades and merges them into an essence's own
 * upgrade data. The adapter registers under a single fixed provider id, at most once at a time.
 * Calls to it go through a wrapper that turns null answers and exceptions into Unsupported
 * results, so its failures surface as status values rather than thrown errors.
 * ExternalEssenceUpgrade turns a result into a localized unavailable reason, or null when every
 * field it checks is usable. Apply then copies the accepted upgrade's contributions onto a target.
 * A separate lazily loaded crystal material comes from an asset bundle beside the plugin assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Only Available, with both an upgrade and an upgrade id, can pass Unavailable. Initializing,
    /// NoDefinition and NotApplicable map to their own messages, and Unsupported maps to the
    /// generic unsupported one.
    /// </summary>
    public enum ExternalEssenceStatus { NotApplicable, NoDefinition, Unsupported, Initializing, Available }

    public interface IExternalEssenceProvider
    {
        ExternalEssenceResult Query(CharacterData character, CardState card);
        ExternalEssenceResult Restore(ExternalEssenceSource source);
    }

    /// <summary>
    /// Identifies a stored external essence by provider, character and upgrade id; Restore refuses
    /// sources whose provider id is not the supported one.
    /// </summary>
    public sealed class ExternalEssenceSource
    {
        public string ProviderId { get; }
        public string CharacterId { get; }
        public string UpgradeId { get; }
        public ExternalEssenceSource(string providerId, string characterId, string upgradeId)
        { ProviderId = providerId; CharacterId = characterId; UpgradeId = upgradeId; }
    }

    /// <summary>
    /// Outcome of a provider call; Reason fills the unsupported message when the status is not
    /// usable.
    /// </summary>
    public sealed class ExternalEssenceResult
    {
        public ExternalEssenceStatus Status { get; }
        public string UpgradeId { get; }
        public CardUpgradeData Upgrade { get; }
        public string Reason { get; }
        public ExternalEssenceResult(ExternalEssenceStatus status, string upgradeId = null,
            CardUpgradeData upgrade = null, string reason = null)
        { Status = status; UpgradeId = upgradeId; Upgrade = upgrade; Reason = reason; }
    }

    // The Divine War Conductor adapter is the only provider that can register.
    public static class ExternalEssenceProviders
    {
        internal const string ConductorAdapterId = "tch.mt2.divinewar.conductoradapter";
        /// <summary>
        /// Single registration slot. While it is null, queries report NotApplicable and restores
        /// report NoDefinition.
        /// </summary>
        static IExternalEssenceProvider conductorAdapter;

        internal static bool IsSupported(string providerId)
        {
            // Ordinal comparison, so the id must match exactly, including case; a null id never
            // matches.
            return string.Equals(providerId, ConductorAdapterId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Throws for a different id, a null provider, or a second registration while one is held,
        /// so a replacement must unregister the current provider first.
        /// </summary>
        public static void Register(string providerId, IExternalEssenceProvider provider)
        {
            if (!IsSupported(providerId)) throw new ArgumentException("Only the Divine War Conductor adapter can register an essence provider.", nameof(providerId));
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            if (conductorAdapter != null) throw new InvalidOperationException("The Divine War Conductor adapter is already registered.");
            conductorAdapter = provider;
        }
        /// <summary>
        /// Clears the slot only for the same instance that registered, and returns false instead of
        /// throwing otherwise.
        /// </summary>
        public static bool Unregister(string providerId, IExternalEssenceProvider provider)
        {
            if (!IsSupported(providerId) || provider == null || !ReferenceEquals(conductorAdapter, provider)) return false;
            conductorAdapter = null;
            return true;
        }
        internal static ExternalEssenceResult Query(CharacterData character, CardState card)
        {
            if (conductorAdapter != null) return Invoke(() => conductorAdapter.Query(character, card));
            return new ExternalEssenceResult(ExternalEssenceStatus.NotApplicable);
        }
        internal static ExternalEssenceResult Restore(ExternalEssenceSource source)
        {
            if (conductorAdapter == null || !IsSupported(source?.ProviderId)) return new ExternalEssenceResult(ExternalEssenceStatus.NoDefinition);
            return Invoke(() => conductorAdapter.Restore(source));
        }
        /// <summary>
        /// A null answer counts as Unsupported with no reason; an exception is logged and its
        /// message becomes the reason.
        /// </summary>
        static ExternalEssenceResult Invoke(Func<ExternalEssenceResult> query)
        {
            try { return query() ?? new ExternalEssenceResult(ExternalEssenceStatus.Unsupported); }
            catch (Exception error)
            {
                // A faulty optional adapter must leave the inspected card alone.
                Plugin.Error(error);
                return new ExternalEssenceResult(ExternalEssenceStatus.Unsupported, reason: error.Message);
            }
        }
    }
    internal static class ExternalEssenceUpgrade
    {
        /// <summary>
        /// Returns null when the result can be applied, otherwise a localized reason. Checks run in
        /// order and the first failure wins. For example, an upgrade with both filters and a room
        /// ability upgrade reports "filters".
        /// </summary>
        internal static string Unavailable(ExternalEssenceResult result)
        {
            if (result.Status == ExternalEssenceStatus.Initializing)
                return DivineText.Get("essence.externalInitializing");
            if (result.Status == ExternalEssenceStatus.NoDefinition ||
                result.Status == ExternalEssenceStatus.NotApplicable)
                return DivineText.Get("essence.externalMissing");
            if (result.Status != ExternalEssenceStatus.Available || result.Upgrade == null ||
                string.IsNullOrWhiteSpace(result.UpgradeId))
                return DivineText.Format("essence.externalUnsupported",
                    result.Reason ?? DivineText.Get("essence.externalInvalid"));
            // Null lists pass, because a lifted comparison such as null > 0 is false and Any() ==
            // true is false for null. Only a negative bonus size is rejected, and a cost reduction
            // of int.MinValue, whose negation cannot be represented as an int.
            string unsupported =
                result.Upgrade.GetFilters()?.Count > 0 ? "filters" :
                result.Upgrade.GetUpgradesToRemove()?.Count > 0 ? "upgradesToRemove" :
                result.Upgrade.GetRemoveTraitUpgrades()?.Count > 0 ? "removeTraitUpgrades" :
                result.Upgrade.GetRoomAbilityUpgrade() != null ? "roomAbilityUpgrade" :
                result.Upgrade.GetUnhealedBonusHP() != 0 ? "unhealedBonusHP" :
                result.Upgrade.GetXCostReduction() != 0 ? "xCostReduction" :
                result.Upgrade.GetBonusHeal() != 0 ? "bonusHeal" :
                result.Upgrade.GetRestrictSizeToRoomCapacity() ? "restrictSizeToRoomCapacity" :
                result.Upgrade.GetBonusEquipment() != 0 ? "bonusEquipment" :
                result.Upgrade.GetBonusUpgradeSlotCount() != 0 ? "bonusUpgradeSlotCount" :
                result.Upgrade.GetUpgradeWillBeScaledByNonMagicPowerTrait() ? "upgradeWillBeScaledByNonMagicPowerTrait" :
                result.Upgrade.GetIsRegionRunUpgrade() ? "isRegionRunUpgrade" :
                result.Upgrade.IsUnique() ? "isUnique" :
                result.Upgrade.GetExcludeFromClones() ? "excludeFromClones" :
                result.Upgrade.GetSkipDefaultStatusEffectNotif() ? "skipDefaultStatusEffectNotif" :
                result.Upgrade.GetBonusSize() < 0 ? "bonusSize" :
                result.Upgrade.GetCostReduction() == int.MinValue ? "costReduction" :
                result.Upgrade.GetStatusEffectUpgrades()?.Any(s => s == null ||
                    string.IsNullOrWhiteSpace(s.statusId)) == true ? "statusEffectUpgrades" :
                result.Upgrade.GetTraitDataUpgrades()?.Any(t => t == null) == true ? "traitDataUpgrades" :
                result.Upgrade.GetCharacterTriggerUpgrades()?.Any(t => t == null) == true ? "characterTriggerUpgrades" :
                result.Upgrade.GetCardTriggerUpgrades()?.Any(t => t == null) == true ? "cardTriggerUpgrades" :
                result.Upgrade.GetRoomModifierUpgrades()?.Any(m => m == null) == true ? "roomModifierUpgrades" : null;
            return unsupported == null ? null
                : DivineText.Format("essence.externalUnsupported", unsupported);
        }

        // List contributions are appended to the target; the scalar ability and
        // description fields are replaced by the provider's values.
        internal static void Apply(CardUpgradeData target, CardUpgradeData source)
        {
            // Copy each status node so the target does not alias the provider's instances.
            if (source.GetStatusEffectUpgrades() != null)
                target.GetStatusEffectUpgrades().AddRange(
                    source.GetStatusEffectUpgrades().Select(s => s.Copy()));
            // Writes the target's fields by reflection, so each name must match a field declared
            // on CardUpgradeData exactly.
            void Set(string field, object value)
                => AccessTools.Field(typeof(CardUpgradeData), field).SetValue(target, value);
            // Trait, trigger and room modifier entries are appended by reference, so target and
            // provider share those instances. Each target list must already exist, since only the
            // source lists are checked for null.
            if (source.GetTraitDataUpgrades() != null)
                target.GetTraitDataUpgrades().AddRange(source.GetTraitDataUpgrades());
            if (source.GetCharacterTriggerUpgrades() != null)
                target.GetCharacterTriggerUpgrades().AddRange(source.GetCharacterTriggerUpgrades());
            if (source.GetCardTriggerUpgrades() != null)
                target.GetCardTriggerUpgrades().AddRange(source.GetCardTriggerUpgrades());
            if (source.GetRoomModifierUpgrades() != null)
                target.GetRoomModifierUpgrades().AddRange(source.GetRoomModifierUpgrades());
            // These four values are overwritten even when the source's are null or false, clearing
            // whatever the target held.
            Set("unitAbilityUpgrade", source.GetUnitAbilityUpgrade());
            Set("doNotReplaceExistingUnitAbility",
                source.GetDoNotReplaceExistingUnitAbility());
            Set("upgradeDescriptionKey", source.GetUpgradeDescriptionKey());
            Set("showUpgradeDescriptionOnCards",
                source.GetShowUpgradeDescriptionOnCards());
        }
    }

    // Optional material asset, loaded once from the plugin's asset bundle.
    internal static class FusedCrystalMaterial
    {
        /// <summary>
        /// Cached material; once failed is set, Get keeps returning null and never retries the
        /// load.
        /// </summary>
        static Material material;
        static bool failed;
        internal static Material Get()
        {
            if (material != null || failed) return material;
            AssetBundle bundle = null;
            try
            {
                // Unloading with false keeps the loaded material alive while
                // releasing the bundle itself.
                bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "assets", "FusedCrystals", "divinecrystals.bundle"));
                // Any failure, including a missing bundle or a shader this renderer cannot run,
                // sets failed and is logged once.
                if (bundle == null) throw new InvalidDataException("Fused crystal bundle could not be loaded.");
                var loaded = bundle.LoadAsset<Material>(
                    "Assets/FusedCrystals.mat");
                if (loaded == null || loaded.shader == null || !loaded.shader.isSupported)
                    throw new InvalidDataException("Fused crystal shader unavailable on this renderer.");
                material = loaded;
                Plugin.Log("Fused character crystal shader loaded (Unity 2022.3.62f2).");
            }
            catch (Exception error) { failed = true; Plugin.Error(error); }
            finally { if (bundle != null) bundle.Unload(false); }
            return material;
        }
    }
}
