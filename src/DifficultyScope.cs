/*
 * Wraps an optional DifficultyRules lookup, keyed by battle, scenario, asset and unit, and turns
 * the percentages it returns into scaled stats, budgets and growth rates. A missing rule or null
 * rules gives 100 percent, which leaves values unchanged. Every scaled result is computed in long,
 * then clamped to int range and to a per-call floor.
 */
namespace DivineWar;

using System;

readonly struct DifficultyScope(DifficultyRules? rules, int battle, string scenario = null, string asset = null, string unit = null) {
    internal int? Find(DifficultyField field) => rules?.Find(field, battle, scenario, asset, unit);
    internal bool Active => rules != null;
    internal int Percent(DifficultyField field) => Find(field) ?? 100;
    /// <summary>
    /// The chosen budget may scale down to 0 shards but never goes below it.
    /// </summary>
    internal int Budget(int shards) => Scale(shards, Percent(DifficultyField.ChosenBudget), 0);
    internal (int attack, int health) Stats(int attack, int health, bool boss, bool chosen, bool preserveHealth) {
        DifficultyField attackField = boss ? DifficultyField.BossAttack : chosen ? DifficultyField.ChosenAttack : DifficultyField.BaseAttack;
        DifficultyField healthField = boss ? DifficultyField.BossHealth : chosen ? DifficultyField.ChosenHealth : DifficultyField.BaseHealth;
        // Attack can fall to 0, but scaled health is floored at 1. For example, health 7 at 50
        // percent gives 7*50/100 = 3. With preserveHealth, health is returned untouched.
        return (Scale(attack, Percent(attackField), 0), preserveHealth ? health : Scale(health, Percent(healthField), 1));
    }
    internal (int Attack, int Health) Growth(bool boss, bool heavy, bool preserveHealth) {
        int basePercent = Percent(boss ? DifficultyField.BossHealthShardGrowth : DifficultyField.BaseHealthShardGrowth);
        // The first element is the base or boss health shard growth percent. The second is 100
        // when health is preserved. Heavy units use the heavy rule if one is found and otherwise
        // fall back to the same base or boss percent.
        return (basePercent, preserveHealth ? 100 : heavy ? Find(DifficultyField.HeavyHealthShardGrowth) ?? basePercent : basePercent);
    }
    /// <summary>
    /// Scales only the distance above zero. For example, current 30, zero 10 and percent 150 give
    /// 10 + 20*150/100 = 40, then the result is floored at minimum.
    /// </summary>
    internal static int GrowthAt(int current, int zero, int percent, int minimum) => Bound(zero + ((long)current - zero) * percent / 100, minimum);
    static int Scale(int value, int percent, int minimum) => Bound((long)value * percent / 100, minimum);
    static int Bound(long value, int minimum) => (int)Math.Max(minimum, Math.Min(int.MaxValue, value));
}
