/*
 * Computes enemy stat changes for Divine runs from the mod's settings. TryGetBaseStats feeds spawn
 * and relic-preview patches with replacement base attack and health, mixing chosen-unit
 * adjustments, boss or wave tables and a shard-growth blend; GetBonus supplies additive bonuses
 * for region runs. ClassicStats and ApplyOverall cover the classic path and the overall difficulty
 * scaling. Suppresses decides which Soul Savior relic effects are turned off in region Divine
 * runs.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DivineWar
{
    internal static class EnemyBalance
    {
        internal static bool IsActive(SaveManager save) =>
            SaveSlot.IsRegionDivine(save) && save.GetRunType() == RunType.RunRegion && save.GetRunState() != null;

        internal static bool UsesModStats(SaveManager save) => IsActive(save) || ClassicBossStats.IsActive(save);

        /// <summary>
        /// Boss detection relies only on a subtype whose key is "SubtypesData_Boss".
        /// </summary>
        internal static bool IsBoss(CharacterData unit) =>
            unit.GetSubtypes().Any(subtype => subtype.Key == "SubtypesData_Boss");

        /// <summary>
        /// Chosen variants always count; Lifemother variants, elite wave units and pact-shard
        /// variants count only outside classic runs.
        /// </summary>
        internal static bool IsChosen(CharacterData unit, bool classic) => unit.IsChosenVariant() ||
            !classic && (unit.IsLifemotherVariant() ||
                Plugin.Settings.EnemyBalance.Waves.IsElite(unit.GetAssetKey()) ||
                Plugin.Settings.EnemyBalance.PactShards.IsVariant(unit.GetAssetKey()));

        internal static EnemyStatBonus GetBonus(SaveManager save, CharacterData unit, bool isBoss)
        {
            // Classic boss stats are handled elsewhere, so region bonuses give nothing here.
            if (ClassicBossStats.IsActive(save)) return new EnemyStatBonus();
            var settings = Plugin.Settings;
            // Completed battles plus one gives the battle about to be fought, so the first battle
            // is battle 1.
            int battle = save.GetRunState().GetNumBattlesCompleted() + 1;
            int shardWave = PactShardWavePlan.GetBattleShards(save);
            string key = unit.GetAssetKey();
            var bonus = settings.EnemyBalance.GetBonus(settings, battle, shardWave, key, isBoss);
            var growth = DifficultyRuntime.At(save, false, unit).Growth(isBoss,
                !isBoss && EnemyWaveRules.IsRegionHeavy(key), DifficultyRuntime.PreserveHealth(key));
            // With no shards or neutral growth (100, 100) the shard bonus is used as-is; otherwise
            // the bonus is blended between the no-shard and shard values by the growth
            // percentages.
            if (shardWave == 0 || growth == (100, 100)) return bonus;
            var baseBonus = settings.EnemyBalance.GetBonus(settings, battle, 0, key, isBoss);
            return new EnemyStatBonus(
                DifficultyScope.GrowthAt(bonus.Attack, baseBonus.Attack, growth.Attack, int.MinValue),
                DifficultyScope.GrowthAt(bonus.Health, baseBonus.Health, growth.Health, int.MinValue));
        }

        internal static bool TryGetBaseStats(SaveManager save, CharacterData unit, out (int, int) stats)
        {
            stats = (0, 0);
            if (unit == null || !UsesModStats(save)) return false;
            bool isBoss = IsBoss(unit), classic = ClassicBossStats.IsActive(save);
            int attack = unit.GetAttackDamage(), health = unit.GetHealth();
            int battle = save.GetRunState().GetNumBattlesCompleted() + 1, shards = ChosenBaseStats.Shards(save);
            var settings = Plugin.Settings.EnemyBalance;
            string key = unit.GetAssetKey();
            var growth = DifficultyRuntime.At(save, classic, unit).Growth(isBoss,
                !classic && !isBoss && EnemyWaveRules.IsRegionHeavy(key), DifficultyRuntime.PreserveHealth(key));
            (int, int) Apply(int amount)
            {
                var pair = ChosenBaseStats.Apply(unit, save, attack, health, amount);
                if (classic) return pair;
                if (isBoss) return settings.GetBossBaseStats(battle, key, pair.Item1, pair.Item2);
                return settings.PactShards.Enabled && settings.Waves.Configured
                    ? settings.Waves.GetBaseStats(battle, amount, key, pair.Item1, pair.Item2) : pair;
            }

            stats = Apply(shards);
            // Classic bosses skip this blend because ClassicStats applies its own boss shard
            // growth.
            if (shards != 0 && growth != (100, 100) && (!classic || !ClassicBossStats.IsBoss(unit)))
            {
                var baseStats = Apply(0);
                // The extra arguments pass floors of 0 for attack and 1 for health to the blend.
                stats = (DifficultyScope.GrowthAt(stats.Item1, baseStats.Item1, growth.Attack, 0),
                    DifficultyScope.GrowthAt(stats.Item2, baseStats.Item2, growth.Health, 1));
            }
            // True only when the result differs from the data's own stats, so callers leave
            // unchanged units alone.
            return stats.Item1 != attack || stats.Item2 != health;
        }

        internal static (int Attack, int Health) ClassicStats(SaveManager save, CharacterData unit,
            long attack, long health, int shards, bool boss)
        {
            var scope = DifficultyRuntime.At(save, true, unit);
            // Non-boss values are only clamped into int range; bosses use the classic boss
            // calculation with the shard count.
            var stats = boss ? ClassicBossStats.Calculate(save, unit, attack, health, shards)
                : (Stat(attack, 0), Stat(health, 1));
            int bossGrowth = scope.Percent(DifficultyField.BossHealthShardGrowth);
            if (boss && shards != 0 && bossGrowth != 100)
            {
                var baseStats = ClassicBossStats.Calculate(save, unit, attack, health, 0);
                stats = (DifficultyScope.GrowthAt(stats.Item1, baseStats.Item1, bossGrowth, 0),
                    DifficultyScope.GrowthAt(stats.Item2, baseStats.Item2, bossGrowth, 1));
            }
            return ApplyOverall(scope, unit, true, boss, stats.Item1, stats.Item2);
        }

        internal static (int Attack, int Health) ApplyOverall(DifficultyScope scope, CharacterData unit,
            bool classic, bool boss, int attack, int health) => !scope.Active
            ? (attack, health)
            : scope.Stats(attack, health, boss, !boss && IsChosen(unit, classic),
                DifficultyRuntime.PreserveHealth(unit.GetAssetKey()));

        /// <summary>
        /// Clamps a long into [minimum, int.MaxValue]; for example 3,000,000,000 becomes
        /// 2,147,483,647 and -5 with minimum 1 becomes 1.
        /// </summary>
        internal static int Stat(long value, int minimum) =>
            (int)System.Math.Max(minimum, System.Math.Min(int.MaxValue, value));

        internal static IEnumerable<(string Key, int Stacks)> GetBossStatuses(SaveManager save, CharacterData unit) =>
            Plugin.Settings.EnemyBalance.PactShards.GetBossStatuses(
                save.GetRunState().GetNumBattlesCompleted() + 1, PactShardWavePlan.GetBattleShards(save), unit.GetAssetKey());

        internal static bool Suppresses(RelicEffectBase effect)
        {
            if (!SaveSlot.IsRegionDivine() || effect.SourceRelicData == null) return false;
            var settings = Plugin.Settings.EnemyBalance;
            switch (effect.SourceRelicData.GetAssetKey())
            {
                case "SoulSavior_RunDistance1":
                case "SoulSavior_RunDistance2":
                case "SoulSavior_RunDistance3":
                case "SoulSavior_RunDistance4":
                    // Distance relics always lose their attack and max-health effects here; their
                    // status-scaling effect is suppressed only when native progression status
                    // bonuses are off.
                    return effect is RelicEffectModifyCharacterAttackDamage ||
                        effect is RelicEffectModifyCharacterMaxHealth ||
                        effect is RelicEffectScaleStatusApplicationsOnSpawn &&
                            !settings.UseNativeProgressionStatusBonuses;
                case "SoulSavior_DifficultyTier2":
                case "SoulSavior_DifficultyTier3":
                    // Difficulty-tier relics are suppressed as a whole when native difficulty
                    // bonuses are off, whatever the effect type.
                    return !settings.UseNativeDifficultyBonuses;
                default:
                    return false;
            }
        }
    }
}
