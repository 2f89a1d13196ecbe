/*
 * Holds enemy stat adjustments read from the enemyBalance node of mode.json, and computes boss
 * base stats and per-battle enemy bonuses from them. Load starts from built-in values and
 * overwrites only what the node supplies. It throws InvalidDataException for a wrong shape, a
 * missing, unparsable or too-small integer, or a duplicate battle row. GetBossBaseStats picks
 * percentage rows by battle, preferring a unit's own rows, and scales the card's stats. GetBonus
 * adds boss progression, first-battle deltas, and either pact shard bonuses or shard-tier steps.
 */
namespace DivineWar
{
    using I2.Loc.SimpleJSON;
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// These are flat amounts added to a unit's attack and health.
    /// </summary>
    internal readonly struct EnemyStatBonus
    {
        internal readonly int Attack, Health;
        internal EnemyStatBonus(int attack, int health) { Attack = attack; Health = health; }
    }

    // Validated enemy balance rules read from mode.json.
    internal sealed class EnemyBalanceSettings
    {
        internal bool UseNativeDifficultyBonuses { get; private set; } = true;
        internal bool UseNativeProgressionStatusBonuses { get; private set; } = true;
        internal PactShardRules PactShards { get; private set; } = new PactShardRules();
        internal EnemyWaveRules Waves { get; private set; } = new EnemyWaveRules();
        // Optional boss-specific tier steps; absent values use the mode's steps.
        private int? bossAttackPerShardTier;
        private int? bossHealthPerShardTier;

        /// <summary>
        /// Example with a general row fromBattle 3 of (150, 200). At battle 5, a 10/100 card
        /// becomes 15/200. At battle 2 no row applies, and the card is unchanged. If a unit's own
        /// rows start later than the battle, the general rows are used.
        /// </summary>
        internal (int Attack, int Health) GetBossBaseStats(int battle, string unit, int attack, int health)
        {
            // A unit-specific rule wins; all absent rules leave the game's card as-is.
            (int Attack, int Health)? value =
                bossBaseOverrides.TryGetValue(unit ?? string.Empty, out SortedList<int, (int, int)> rows)
                    ? AtBattle(rows, battle)
                    : null;
            value = value ?? AtBattle(bossBaseStats, battle);
            return value == null ? (attack, health)
                : (Scale(attack, value.Value.Item1, 0),
                   Scale(health, value.Value.Item2, 1));
        }

        /// <summary>
        /// Scans from the highest key down and returns the row with the largest fromBattle not
        /// above the battle. It returns null when there are no rows or when every row starts later.
        /// </summary>
        private static (int Attack, int Health)? AtBattle(
            SortedList<int, (int, int)> rows, int battle)
        {
            for (int i = rows.Count - 1; i >= 0; i--)
            {
                if (rows.Keys[i] <= battle) return rows.Values[i];
            }
            return null;
        }

        /// <summary>
        /// The product is computed as a long and then truncated, so 7 at 150% gives 10. A huge
        /// value at 200% is clamped to int.MaxValue instead of overflowing.
        /// </summary>
        internal static int Scale(int value, int percent, int minimum)
        {
            // Scale by a percentage, clamped between the minimum and int.MaxValue.
            return (int)Math.Min(int.MaxValue, Math.Max((long)minimum, (long)value * percent / 100L));
        }

        internal EnemyStatBonus GetBonus(ModeSettings mode, int battle, int shards,
            string unit, bool isBoss)
        {
            // Negative shard counts count as zero. For example, with shardStep 5, 12 shards give
            // tier 2, capped at maxShardTier.
            int tier = Math.Min(mode.maxShardTier, Math.Max(0, shards) / mode.shardStep);
            UnitRule rule;
            // A null unit is looked up as the empty string. An unlisted unit leaves rule null.
            units.TryGetValue(unit ?? string.Empty, out rule);
            int attackStep = mode.enemyAttackPerTier;
            int healthStep = mode.enemyHealthPerTier;
            EnemyStatBonus boss = default;
            // Bosses may use their own tier steps and get the progression bonus for the battle.
            if (isBoss)
            {
                attackStep = bossAttackPerShardTier ?? attackStep;
                healthStep = bossHealthPerShardTier ?? healthStep;
                // With the built-in rows, battles 4–5 add +10/+700, 6–7 add +22/+2200, 8 and later
                // add +42/+4200, and earlier battles add nothing.
                for (int i = bossProgression.Count - 1; i >= 0; i--)
                {
                    if (battle >= bossProgression.Keys[i]) { boss = bossProgression.Values[i]; break; }
                }
            }
            int firstAttack = battle == 1 ? rule?.FirstBattleAttackDelta ?? 0 : 0;
            int firstHealth = battle == 1 ? rule?.FirstBattleHealthDelta ?? 0 : 0;
            // With pact shards enabled, tier steps are ignored entirely, and non-bosses get only
            // their first-battle deltas.
            if (PactShards.Enabled)
            {
                EnemyStatBonus pactBonus = isBoss ? PactShards.GetBossBonus(battle, shards, unit) : default;
                return new EnemyStatBonus(boss.Attack + firstAttack + pactBonus.Attack,
                    boss.Health + firstHealth + pactBonus.Health);
            }
            // A unit rule's own step outranks even the boss step. Example: tier 2, no rule, boss
            // step 3, battle 6 gives attack 22 + 2×3 = 28.
            return new EnemyStatBonus(
                boss.Attack + tier * (rule?.AttackPerShardTier ?? attackStep) + firstAttack,
                boss.Health + tier * (rule?.HealthPerShardTier ?? healthStep) + firstHealth);
        }

        internal static EnemyBalanceSettings Load(JSONNode node)
        {
            EnemyBalanceSettings settings = new EnemyBalanceSettings();
            // A missing node keeps every default, including the built-in boss progression.
            if (Missing(node)) return settings;
            RequireObject(node, "enemyBalance");
            settings.UseNativeDifficultyBonuses =
                ReadBool(node, "useNativeDifficultyBonuses", true);
            settings.UseNativeProgressionStatusBonuses =
                ReadBool(node, "useNativeProgressionStatusBonuses", true);
            settings.bossAttackPerShardTier = ReadInt(node, "bossAttackPerShardTier", 0);
            settings.bossHealthPerShardTier = ReadInt(node, "bossHealthPerShardTier", 0);
            // Optional pact shard rules.
            settings.PactShards = PactShardRules.Load(node["pactShards"]);
            // Optional wave balance rules.
            settings.Waves = EnemyWaveRules.Load(node["waveBalance"]);

            // Rows with a non-blank unit go into that unit's own list, and the rest go into the
            // general list. A fromBattle repeated within one list is rejected.
            JSONNode rows = node["bossBaseStats"];
            if (!Missing(rows))
            {
                if (!(rows is JSONArray array)) throw Invalid("bossBaseStats", "expected an array");
                for (int i = 0; i < array.Count; i++)
                {
                    JSONNode entry = array[i];
                    RequireObject(entry, "bossBaseStats row");
                    int battle = RequiredInt(entry, "fromBattle", 1);
                    SortedList<int, (int, int)> target = settings.bossBaseStats;
                    string unit = entry["unit"].Value;
                    if (!string.IsNullOrWhiteSpace(unit)
                        && !settings.bossBaseOverrides.TryGetValue(unit, out target))
                    {
                        target = new SortedList<int, (int, int)>();
                        settings.bossBaseOverrides.Add(unit, target);
                    }
                    if (target.ContainsKey(battle))
                        throw Invalid("bossBaseStats", "duplicate battle " + battle + " for "
                            + (string.IsNullOrWhiteSpace(unit) ? "all bosses" : unit));
                    // 100 = unchanged; 200 = doubled.
                    target.Add(battle, (RequiredInt(entry, "attackPercent", 0),
                        RequiredInt(entry, "healthPercent", 1)));
                }
            }

            JSONNode progression = node["bossProgression"];
            if (!Missing(progression))
            {
                if (!(progression is JSONArray array)) throw Invalid("bossProgression", "expected an array");
                // A supplied array replaces the built-in rows completely. An empty array removes
                // boss progression altogether.
                settings.bossProgression.Clear();
                for (int i = 0; i < array.Count; i++)
                {
                    JSONNode entry = array[i]; RequireObject(entry, "bossProgression row");
                    int battle = RequiredInt(entry, "fromBattle", 1);
                    if (settings.bossProgression.ContainsKey(battle)) throw Invalid("bossProgression", "duplicate battle " + battle);
                    settings.bossProgression.Add(battle, new EnemyStatBonus(
                        RequiredInt(entry, "attack", int.MinValue),
                        RequiredInt(entry, "health", int.MinValue)));
                }
            }

            JSONNode unitsNode = node["units"];
            if (!Missing(unitsNode))
            {
                RequireObject(unitsNode, "units");
                foreach (KeyValuePair<string, JSONNode> pair in (JSONClass)unitsNode)
                {
                    RequireObject(pair.Value, "units." + pair.Key);
                    // Unit names are matched exactly. Omitted per-tier steps stay null, so
                    // GetBonus falls back to the mode's or boss's step, and omitted deltas become
                    // 0.
                    settings.units.Add(pair.Key, new UnitRule {
                        AttackPerShardTier = ReadInt(pair.Value, "attackPerShardTier", 0),
                        HealthPerShardTier = ReadInt(pair.Value, "healthPerShardTier", 0),
                        FirstBattleAttackDelta = ReadInt(pair.Value, "firstBattleAttackDelta", int.MinValue) ?? 0,
                        FirstBattleHealthDelta = ReadInt(pair.Value, "firstBattleHealthDelta", int.MinValue) ?? 0
                    });
                }
            }
            return settings;
        }

        private static bool Missing(JSONNode node) { return node == null; }
        internal static void RequireObject(JSONNode node, string field)
        { if (!(node is JSONClass)) throw Invalid(field, "expected an object"); }
        /// <summary>
        /// An absent field is reported as required. A present but bad value is rejected inside
        /// ReadInt.
        /// </summary>
        internal static int RequiredInt(JSONNode parent, string field, int minimum = int.MinValue)
        { return ReadInt(parent, field, minimum) ?? throw Invalid(field, "value is required"); }
        internal static int? ReadInt(JSONNode parent, string field, int minimum = int.MinValue)
        {
            JSONNode node = parent[field];
            if (Missing(node)) return null;
            // An unparsable value and one below the minimum produce the same "invalid integer"
            // error. "1.5", for example, fails integer parsing.
            if (!int.TryParse(node.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int value) || value < minimum)
                throw Invalid(field, "invalid integer");
            return value;
        }
        internal static bool ReadBool(JSONNode parent, string field, bool fallback)
        {
            JSONNode node = parent[field];
            if (Missing(node)) return fallback;
            // Only "true" or "false" are accepted, in any letter case.
            if (!bool.TryParse(node.Value, out bool value)) throw Invalid(field, "expected a boolean");
            return value;
        }
        internal static InvalidDataException Invalid(string field, string reason)
        {
            return new InvalidDataException("Invalid mode.json enemyBalance: " + field + " (" + reason + ")");
        }
        private sealed class UnitRule
        {
            internal int? AttackPerShardTier, HealthPerShardTier;
            internal int FirstBattleAttackDelta, FirstBattleHealthDelta;
        }
        /// <summary>
        /// These are the default boss progression rows, keyed by the first battle they apply to.
        /// </summary>
        private readonly SortedList<int, EnemyStatBonus> bossProgression = new SortedList<int, EnemyStatBonus> {
            { 4, new EnemyStatBonus(10, 700) }, { 6, new EnemyStatBonus(22, 2200) },
            { 8, new EnemyStatBonus(42, 4200) }
        };
        private readonly Dictionary<string, UnitRule> units = new Dictionary<string, UnitRule>(StringComparer.Ordinal);
        /// <summary>
        /// This is empty by default, so boss cards keep their native stats unless rows are
        /// configured.
        /// </summary>
        private readonly SortedList<int, (int, int)> bossBaseStats = new SortedList<int, (int, int)>();
        private readonly Dictionary<string, SortedList<int, (int, int)>> bossBaseOverrides
            = new Dictionary<string, SortedList<int, (int, int)>>(StringComparer.Ordinal);
    }
}
