/*
 * Expands one upgrade-stone template into concrete specs. Ordinary templates pass through
 * unchanged. A "native-pool" template is replaced by one spec for each enhancer offered by a
 * merchant's enhancer-pool reward, and each spec is tied to the card upgrade that enhancer
 * applies. Resolve later turns such a spec back into a card upgrade by cloning the game's upgrade
 * and writing the spec's encoding into the clone's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
namespace DivineWar;
static class NativeUpgradeStones {
    /// <summary>
    /// This is an iterator, so the merchant lookup and any exception happen only when the caller
    /// enumerates the result, not when Expand is called.
    /// </summary>
    internal static IEnumerable<UpgradeStoneSpec> Expand(
        UpgradeStoneSpec template, SaveManager save) {
        if (template.effect != "native-pool") {
            yield return template;
            yield break;
        }
        var merchant = save.GetAllGameData().FindMapNodeData(
            template.nativeMerchantId) as MerchantData;
        // A node that is not a merchant, a missing reward index and a reward that is not an
        // enhancer pool all end in the same exception.
        if (!(merchant?.GetReward(template.nativeRewardIndex)?.RewardData
            is EnhancerPoolRewardData pool))
            throw new InvalidDataException(
                "Native steel merchant reward missing: "
                + template.nativeMerchantId);
        var source = Plugin.Field<EnhancerPool>(pool, "relicPool");
        // Choices are limited to the Wizard and Neutral classes, plus Primary only when a subclass
        // is set. A null result counts as an empty pool and yields no specs.
        foreach (var enhancer in source.GetFilteredChoices(
            new PoolRewardData.RandomChoiceData {
                saveManager = save,
                allRaritiesEquallyLikely = true,
                classFilter = PoolRewardData.GrantableClass.Wizard
                    | PoolRewardData.GrantableClass.Neutral
                    | (save.GetSubClass() != null
                        ? PoolRewardData.GrantableClass.Primary : 0),
                rarityFilter = PoolRewardData.GrantableRarity.Base
                    | PoolRewardData.GrantableRarity.Common
                    | PoolRewardData.GrantableRarity.Rare,
                excludedIds = new List<string>()
            }) ?? new List<EnhancerData>()) {
            var effects = enhancer.GetEffects();
            // Only enhancers whose single effect is a card upgrade are supported. Any other shape
            // aborts the whole expansion mid-enumeration.
            if (effects.Count != 1
                || effects[0].GetEffectClassName()
                    != "RelicEffectCardUpgrade"
                || effects[0].GetParamCardUpgradeData() == null)
                throw new InvalidDataException(
                    "Unsupported native steel service: " + enhancer.name);
            var spec = UpgradeStoneSpec.Parse(template.ToJson());
            spec.effect = "native";
            // For example, template key "steel" and enhancer id "abc" give "steel/abc", so specs
            // from the same pool keep distinct keys.
            spec.key = template.key + "/" + enhancer.GetID();
            spec.nativeUpgradeId =
                effects[0].GetParamCardUpgradeData().GetID();
            spec.nativeEnhancerId = enhancer.GetID();
            // Cleared so the concrete spec keeps only the enhancer and upgrade ids, not the
            // merchant reference used to expand it.
            spec.nativeMerchantId = "";
            spec.title = enhancer.GetName();
            spec.nativeDescription = enhancer.GetDescription();
            yield return spec;
        }
    }
    internal static CardUpgradeData Resolve(
        UpgradeStoneSpec spec, AllGameData all) {
        var native = all.FindCardUpgradeData(spec.nativeUpgradeId);
        if (native == null) throw new InvalidDataException(
            "Native upgrade missing: " + spec.nativeUpgradeId);
        // The game's asset is cloned, so only the copy gets the spec's encoding in its private
        // GameData id. The clone keeps the original name.
        var upgrade = UnityEngine.Object.Instantiate(native);
        upgrade.name = native.name;
        AccessTools.Field(typeof(GameData), "id").SetValue(
            upgrade, spec.Encode());
        return upgrade;
    }
}
