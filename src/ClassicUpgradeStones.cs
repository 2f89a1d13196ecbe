/*
 * Lists the upgrade stones a classic-mode shop offers for a given pool id, lazily through an
 * iterator. The two temple pools produce entries defined here. The temple2 pool also wraps one
 * native enhancer. The sanctuary1 pool filters a native merchant's enhancer pool by class, DLC and
 * effect shape. The sanctuary2 pool points at a native merchant reward instead of listing stones.
 * An unrecognised pool id yields nothing.
 */
using ShinyShoe;
using ShinyShoe.DynamicText;
using System.Collections.Generic;

namespace DivineWar
{
    /// <summary>
    /// 经典模式商店的升级石清单: 按商店 pool 列出可购的升级石.
    /// </summary>
    internal static class ClassicUpgradeStones
    {
        private const string SoulSaviorUpgradedSteelMerchant = "04a990fb-1932-47f2-b4ba-2abf4cb9da45";
        private const string SoulSaviorAttackStone = "6ad242f1-8cad-4bdf-ab41-3d96d714b01b";
        private const string SoulSaviorHealthStone = "d5f8302f-4222-4223-827a-66c8318eb227";
        private const string SoulSaviorBurnoutStone = "f66b13aa-5d5f-4ba3-8c8e-a2c59e7c4415";
        private const string SoulSaviorWurmStone = "3e53b16d-86e9-43c5-b678-408dcfdd3105";
        private const string SteelMerchant = "ed1b1cfa-9da2-4588-85fe-6360913ef41e";

        /// <summary>
        /// 指定商店 pool 里有哪些升级石可购.
        /// </summary>
        internal static IEnumerable<UpgradeStoneSpec> Pool(SaveManager save, string pool)
        {
            // 第一层: 穿刺石 / 移除石
            if (pool == "temple1")
            {
                // Shards are 10 for first-tier entries and small-pool stones, and 20 for
                // second-tier and large-pool entries.
                yield return new UpgradeStoneSpec { pool = pool, key = "classic-piercing", title = "穿刺石", effect = "piercing", magicPower = UpgradeStoneService.ClassicMagicPower.Base, shards = 10 };
                yield return new UpgradeStoneSpec { pool = pool, key = "classic-purge", title = "移除石", effect = "purge", costReduction = 1, shards = 10 };
            }

            // 第二层: 极限石 / 增殖石 / 游戏原生的余烬石+
            if (pool == "temple2")
            {
                yield return new UpgradeStoneSpec { pool = pool, key = "classic-extreme", title = "极限石", effect = "stats", magicPower = UpgradeStoneService.ClassicMagicPower.Step, shards = 20 };
                yield return new UpgradeStoneSpec { pool = pool, key = "classic-chain", title = "增殖石", effect = "spellchain", copyCostIncrease = 0, shards = 20 };
                // Native returns null when the enhancer is missing or lacks exactly one upgrade
                // effect; that case is logged and skipped, and the other entries are still
                // yielded.
                UpgradeStoneSpec emberstone = Native(save.GetAllGameData().FindEnhancerData("aa091f01-0547-43a2-b34f-bd4800825423"), pool, "classic-ember-plus", "余烬石+", 20);
                if (emberstone == null) Plugin.Log("Native Emberstone+ could not be loaded.");
                else yield return emberstone;
            }

            // 灵魂救世主钢铁商店的小石池: 去掉攻击石和生命石, 职业专属的两块只在
            // 所属职业是本局主/副职业时提供, 只收单一效果、升级单位卡的石头
            if (pool == "sanctuary1")
            {
                // The as-cast and the null-conditional chain mean any missing merchant, reward or
                // pool field ends in the logged yield break.
                MerchantData merchant = save.GetAllGameData().FindMapNodeData(SoulSaviorUpgradedSteelMerchant) as MerchantData;
                EnhancerPoolRewardData reward = merchant?.GetReward(0)?.RewardData as EnhancerPoolRewardData;
                // The pool is read from the private field named relicPool through Plugin.Field.
                EnhancerPool relicPool = reward == null ? null : Plugin.Field<EnhancerPool>(reward, "relicPool");
                if (relicPool == null)
                {
                    Plugin.Log("Soul Savior common unit upgrade pool could not be loaded.");
                    yield break;
                }
                List<EnhancerData> choices = new();
                relicPool.GetAllChoices(choices);
                string mainClassId = save.GetMainClass()?.GetID();
                string subClassId = save.GetSubClass()?.GetID();
                foreach (EnhancerData enhancer in choices)
                {
                    if (enhancer == null) continue;
                    string id = enhancer.GetID();
                    if (id == SoulSaviorAttackStone || id == SoulSaviorHealthStone) continue;
                    ClassData linkedClass = enhancer.GetLinkedClass();
                    if (id == SoulSaviorBurnoutStone || id == SoulSaviorWurmStone)
                    {
                        string linkedClassId = linkedClass?.GetID();
                        // Because && binds tighter than ||, the stone is skipped when its class id
                        // is empty or matches neither the main nor the sub class.
                        if (string.IsNullOrEmpty(linkedClassId) || linkedClassId != mainClassId && linkedClassId != subClassId) continue;
                    }
                    // Applies to every linked enhancer, not only the class-specific pair: stones
                    // whose class needs an uninstalled DLC are dropped.
                    if (linkedClass != null && linkedClass.GetRequiredDlc() != ShinyShoe.DLC.None && !ShinyShoe.AppManager.PlatformServices.IsDlcInstalled(linkedClass.GetRequiredDlc())) continue;
                    List<RelicEffectData> effects = enhancer.GetEffects();
                    // Keeps only enhancers whose single effect is a card upgrade for monster
                    // cards.
                    if (effects == null || effects.Count != 1 || effects[0].GetEffectClassName() != "RelicEffectCardUpgrade"
                        || effects[0].GetParamCardType() != CardType.Monster) continue;
                    // The enhancer id in the key keeps each small-pool entry distinct.
                    UpgradeStoneSpec stone = Native(enhancer, pool, "classic-soul-small/" + id, enhancer.GetName(), 10);
                    if (stone != null) yield return stone;
                }
            }

            // 钢铁商店的大石池: 直接使用该商店第三个奖励的原生池
            if (pool == "sanctuary2")
            {
                // Reward index 2 is the merchant's third reward; no upgrade or enhancer ids are
                // set for this entry.
                yield return new UpgradeStoneSpec { pool = pool, key = "classic-steel-large", title = "钢铁商店大石池", effect = "native-pool", nativeMerchantId = SteelMerchant, nativeRewardIndex = 2, shards = 20 };
            }
        }

        /// <summary>
        /// 把只带一个升级效果的原生升级石包装成商店条目; 不符合时返回 null.
        /// </summary>
        private static UpgradeStoneSpec Native(EnhancerData enhancer, string pool, string key, string title, int shards)
        {
            // A null enhancer yields null effects, so the method returns null instead of throwing.
            List<RelicEffectData> effects = enhancer?.GetEffects();
            if (effects == null || effects.Count != 1) return null;
            CardUpgradeData upgrade = effects[0].GetParamCardUpgradeData();
            if (upgrade == null) return null;
            return new UpgradeStoneSpec
            {
                pool = pool,
                key = key,
                title = title,
                effect = "native",
                shards = shards,
                nativeUpgradeId = upgrade.GetID(),
                nativeEnhancerId = enhancer.GetID(),
                nativeDescription = enhancer.GetDescription()
            };
        }
    }
}
