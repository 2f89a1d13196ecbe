/*
 * Holds the wave-balance rules read from one JSON node: paid elite replacements for ordinary units
 * with battle-staged costs, exact elite swaps pinned to scenario positions, and percent stat
 * tables for ordinary and elite enemies. Only Load fills the private maps and tables; every other
 * member just reads them. The variants map goes from an ordinary unit to its cost stages, and
 * ordinaryUnits maps each elite back to its ordinary unit, so a unit counts as elite exactly when
 * it was declared as some pair's replacement. GetBaseStats uses that same test to choose which
 * stat table scales a unit's attack and health.
 */
using System;
using System.Collections.Generic;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    // Routine wave rows may substitute a new normal unit from a fixed battle.
    // A deterministic paid row may replace only the exact author-declared normal
    // unit with its declared elite; the actual room stays ordinary.
    internal sealed class EnemyWaveRules
    {
        /// <summary>
        /// One stat table entry that applies from FirstBattle onward; per-step growth is clipped by
        /// the caps, and HeavyHealthPerStep stays null when ReadInt yields no value, which turns
        /// off the per-shard health path for that row.
        /// </summary>
        private sealed class StatRow
        {
            internal int FirstBattle;
            internal int Attack;
            internal int Health;
            internal int AttackPerStep;
            internal int HealthPerStep;
            internal int AttackCap;
            internal int HealthCap;
            internal int? HeavyHealthPerStep;
        }

        /// <summary>
        /// Keyed by ordinary unit; each SortedList is keyed by the battle a cost stage starts, with
        /// the base stage first and any costOverrides after it, all sharing one replacement.
        /// </summary>
        private readonly Dictionary<string, SortedList<int, PactShardRules.Variant>> variants =
            new Dictionary<string, SortedList<int, PactShardRules.Variant>>(StringComparer.Ordinal);
        /// <summary>
        /// Reverse map from elite replacement to its ordinary unit; membership here is the sole
        /// definition of IsElite.
        /// </summary>
        private readonly Dictionary<string, string> ordinaryUnits = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an exact scenario position to the normal unit expected there and the declared elite
        /// that replaces it.
        /// </summary>
        private readonly Dictionary<(string Scenario, int Entry, int Wave, int Group, int Slot), (string Native, string Elite)> fixedSlots =
            new Dictionary<(string, int, int, int, int), (string, string)>();
        private StatRow[] ordinaryStats = Array.Empty<StatRow>();
        private StatRow[] eliteStats = Array.Empty<StatRow>();
        /// <summary>
        /// Default divisor for shard steps; Load overwrites it with the configured value or 25
        /// again.
        /// </summary>
        private int shardsPerStatStep = 25;
        internal bool Configured { get; private set; }

        internal bool IsElite(string unit) { return ordinaryUnits.ContainsKey(unit); }

        // Returns the one ordinary unit represented by a created room or wave;
        // otherwise leaves native wave content untouched.
        internal string OrdinaryUnit(string nativeUnit, string slotUnit)
        {
            string ordinary;
            // A unit that is not a declared elite passes through unchanged.
            if (!ordinaryUnits.TryGetValue(nativeUnit, out ordinary)) return nativeUnit;
            // For an elite native unit E paired with ordinary N: a null, empty or elite slot unit
            // gives N, while a non-elite slot unit X is returned as X.
            return string.IsNullOrEmpty(slotUnit) || IsElite(slotUnit) ? ordinary : slotUnit;
        }

        /// <summary>
        /// Scans stages from the latest start battle backwards and uses the first one that has
        /// started. With stages {4: cost 10, 8: cost 0}, battle 9 picks stage 8 and returns null
        /// because its cost is not positive, battle 5 returns the stage-4 variant, and battle 3
        /// matches nothing and returns null.
        /// </summary>
        internal PactShardRules.Variant FindVariant(int battle, string unit)
        {
            SortedList<int, PactShardRules.Variant> stages;
            if (!variants.TryGetValue(unit, out stages)) return null;
            for (int i = stages.Count - 1; i >= 0; i--)
            {
                if (battle < stages.Keys[i]) continue;
                PactShardRules.Variant variant = stages.Values[i];
                return variant.Cost > 0 ? variant : null;
            }
            return null;
        }

        /// <summary>
        /// The elite is returned only when the position is registered and the unit there is exactly
        /// the declared native; any other unit at that position gives null.
        /// </summary>
        internal string FixedVariant(string scenario, int entry, int wave, int group,
            int slot, string unit)
        {
            (string Native, string Elite) mutation;
            return fixedSlots.TryGetValue((scenario, entry, wave, group, slot), out mutation) &&
                mutation.Native == unit ? mutation.Elite : null;
        }

        /// <summary>
        /// Linear scan over every key; group and slot are ignored, so any one row for the scenario
        /// entry is enough.
        /// </summary>
        internal bool HasFixedSlots(string scenario, int entry)
        {
            foreach (var key in fixedSlots.Keys)
                if (key.Scenario == scenario && key.Entry == entry) return true;
            return false;
        }

        // All units the validator may expose while Soulforge is loaded.
        internal IEnumerable<string> ReferencedUnits(string scenario,
            IEnumerable<string> nativeUnits)
        {
            // For each native unit this yields its ordinary counterpart when the native is an
            // elite, then the replacement of that ordinary unit when it has a pair, and finally
            // every fixed-slot elite of the scenario; the same name can be yielded more than once.
            foreach (string nativeUnit in nativeUnits)
            {
                // Passing a null slot unit makes an elite map straight to its ordinary unit.
                string ordinary = OrdinaryUnit(nativeUnit, null);
                if (ordinary != nativeUnit) yield return ordinary;
                SortedList<int, PactShardRules.Variant> stages;
                if (variants.TryGetValue(ordinary, out stages))
                    yield return stages.Values[0].Replacement;
            }
            foreach (var mutation in fixedSlots)
                if (mutation.Key.Scenario == scenario) yield return mutation.Value.Elite;
        }

        internal (int Attack, int Health) GetBaseStats(int battle, int shards, string unit,
            int attack, int health)
        {
            StatRow[] rows = IsElite(unit) ? eliteStats : ordinaryStats;
            // Negative shard counts count as zero, and paid steps use integer division: 60 shards
            // with 25 per step gives 2 steps.
            int safeShards = Math.Max(0, shards);
            int paidSteps = safeShards / shardsPerStatStep;
            bool regionHeavy = IsRegionHeavy(unit);
            // Rows are sorted from highest to lowest battle. The first match is
            // authoritative and never stacks with earlier native or Soul-progress rows.
            foreach (StatRow row in rows)
            {
                // Tables are sorted by descending FirstBattle, so the first row with FirstBattle
                // at or below the battle is the latest applicable one.
                if (battle < row.FirstBattle) continue;
                // The sum is computed as a long before capping, so large step counts cannot
                // overflow. Attack 100, AttackPerStep 5 and 2 steps give 110, clipped to
                // AttackCap.
                int attackPercent = (int)Math.Min(row.AttackCap,
                    row.Attack + (long)paidSteps * row.AttackPerStep);
                // Ordinary pact-shards pay in whole steps; Soulforge's Region
                // infestation pays per single shard earned across a run.
                int healthPercent = regionHeavy && row.HeavyHealthPerStep.HasValue
                    ? (int)Math.Min(int.MaxValue,
                        row.Health + (long)safeShards * row.HeavyHealthPerStep.Value / shardsPerStatStep)
                    : (int)Math.Min(row.HealthCap,
                        row.Health + (long)paidSteps * row.HealthPerStep);
                // On the heavy path, health 100, HeavyHealthPerStep 5 and 60 shards with 25 per
                // step give 100 + 300 / 25 = 112; that path is bounded only by int.MaxValue, never
                // by HealthCap.
                return (EnemyBalanceSettings.Scale(attack, attackPercent, 0),
                    EnemyBalanceSettings.Scale(health, healthPercent, 1));
            }
            // An empty table, or a battle earlier than every row, leaves the given stats
            // untouched.
            return (attack, health);
        }

        // Soulforge's Region heavy infestation units.
        internal static bool IsRegionHeavy(string unit)
        {
            // Both conditions must hold: a leading "R", and "_Heavy" appearing somewhere after the
            // first character.
            return unit != null && unit.StartsWith("R", StringComparison.Ordinal) &&
                unit.IndexOf("_Heavy", StringComparison.Ordinal) > 0;
        }

        /// <summary>
        /// A null node yields unconfigured rules with empty tables, as does an object whose
        /// "enabled" is false. Pairs must be parsed before fixed slots, because fixed-slot
        /// validation relies on IsElite being populated.
        /// </summary>
        internal static EnemyWaveRules Load(JSONNode node)
        {
            var rules = new EnemyWaveRules();
            if (node == null) return rules;
            EnemyBalanceSettings.RequireObject(node, "waveBalance");
            rules.Configured = EnemyBalanceSettings.ReadBool(node, "enabled", true);
            if (!rules.Configured) return rules;
            rules.shardsPerStatStep =
                EnemyBalanceSettings.ReadInt(node, "shardsPerStatStep", 1) ?? 25;
            rules.ordinaryStats = ParseStats(node, "ordinaryStats");
            rules.eliteStats = ParseStats(node, "eliteStats");
            // Pair authoring deliberately mirrors blessing shard-variants: the
            // native enemy key remains public while the real authored pair swaps
            // within one owning room/container.
            foreach (JSONNode row in PactShardRules.Rows(node, "variants"))
            {
                string unit = PactShardRules.RequireText(row, "unit");
                string replacement = PactShardRules.RequireText(row, "variant");
                // Rejects a pair whose unit is its own replacement, a unit that already has a
                // pair, and a replacement already claimed by another pair.
                if (replacement == unit || rules.variants.ContainsKey(unit) ||
                    rules.ordinaryUnits.ContainsKey(replacement))
                    throw EnemyBalanceSettings.Invalid("waveBalance.variants", "duplicate or circular pair " + unit);
                rules.variants.Add(unit, ParseVariantStages(row, replacement));
                rules.ordinaryUnits.Add(replacement, unit);
            }
            // Runs after all pairs are read, so a unit that is both a pair source and another
            // pair's elite is caught whatever order the rows appear in.
            foreach (string unit in rules.variants.Keys)
                if (rules.IsElite(unit)) throw EnemyBalanceSettings.Invalid("waveBalance.variants", "nested variant " + unit);
            foreach (JSONNode row in PactShardRules.Rows(node, "fixedSlots"))
            {
                // Group is optional and defaults to 1; the other position fields are required.
                var key = (scenario: PactShardRules.RequireText(row, "scenario"),
                    entry: EnemyBalanceSettings.RequiredInt(row, "entry", 1),
                    wave: EnemyBalanceSettings.RequiredInt(row, "wave", 1),
                    group: EnemyBalanceSettings.ReadInt(row, "group", 1) ?? 1,
                    slot: EnemyBalanceSettings.RequiredInt(row, "slot", 1));
                string native = PactShardRules.RequireText(row, "unit");
                string elite = PactShardRules.RequireText(row, "variant");
                // The native must be a normal unit and the elite must already be declared as a
                // variant replacement.
                if (rules.IsElite(native) || !rules.IsElite(elite))
                    throw EnemyBalanceSettings.Invalid("waveBalance.fixedSlots", "expected a normal unit and a declared elite");
                // TryAdd fails on a repeated position, which is reported with the full key.
                if (!rules.fixedSlots.TryAdd(key, (native, elite)))
                    throw EnemyBalanceSettings.Invalid("waveBalance.fixedSlots", "duplicate position " + key.ToString());
            }
            return rules;
        }

        private static SortedList<int, PactShardRules.Variant> ParseVariantStages(JSONNode row, string replacement)
        {
            var stages = new SortedList<int, PactShardRules.Variant>();
            // The base stage starts at battle 4 unless fromBattle is given, and its cost defaults
            // to 0, which FindVariant treats as having no variant.
            int fromBattle = EnemyBalanceSettings.ReadInt(row, "fromBattle", 1) ?? 4;
            stages.Add(fromBattle, new PactShardRules.Variant
            {
                Replacement = replacement, FromBattle = fromBattle,
                Cost = EnemyBalanceSettings.ReadInt(row, "cost", 0) ?? 0
            });
            foreach (JSONNode stage in PactShardRules.Rows(row, "costOverrides"))
            {
                int battle = EnemyBalanceSettings.RequiredInt(stage, "fromBattle", 1);
                // Each override must start strictly after the base stage and on a battle not yet
                // used.
                if (battle <= fromBattle || stages.ContainsKey(battle))
                    throw EnemyBalanceSettings.Invalid("waveBalance.variants.costOverrides",
                        "expected a distinct later battle, got " + battle);
                stages.Add(battle, new PactShardRules.Variant
                {
                    Replacement = replacement, FromBattle = battle,
                    Cost = EnemyBalanceSettings.RequiredInt(stage, "cost", 0)
                });
            }
            return stages;
        }

        /// <summary>
        /// Builds one stat table, rejecting repeated fromBattle values. The caps default to the
        /// base percentages, so with attackPercent 100, attackPerStep 5 and no maxAttackPercent,
        /// the cap of 100 means paid steps add nothing.
        /// </summary>
        private static StatRow[] ParseStats(JSONNode node, string field)
        {
            var rows = new List<StatRow>();
            var battles = new HashSet<int>();
            foreach (JSONNode row in PactShardRules.Rows(node, field))
            {
                int battle = EnemyBalanceSettings.RequiredInt(row, "fromBattle", 1);
                int attackPercent = EnemyBalanceSettings.RequiredInt(row, "attackPercent", 0);
                int healthPercent = EnemyBalanceSettings.RequiredInt(row, "healthPercent", 1);
                if (!battles.Add(battle)) throw EnemyBalanceSettings.Invalid(field, "duplicate battle " + battle);
                rows.Add(new StatRow
                {
                    FirstBattle = battle, Attack = attackPercent, Health = healthPercent,
                    AttackPerStep = EnemyBalanceSettings.ReadInt(row, "attackPerStep", 0) ?? 0,
                    HealthPerStep = EnemyBalanceSettings.ReadInt(row, "healthPerStep", 0) ?? 0,
                    AttackCap = EnemyBalanceSettings.ReadInt(row, "maxAttackPercent", attackPercent) ?? attackPercent,
                    HealthCap = EnemyBalanceSettings.ReadInt(row, "maxHealthPercent", healthPercent) ?? healthPercent,
                    HeavyHealthPerStep = EnemyBalanceSettings.ReadInt(row, "heavyHealthPerStep", 1)
                });
            }
            // Descending order lets GetBaseStats stop at the first row that has started.
            rows.Sort((left, right) => right.FirstBattle.CompareTo(left.FirstBattle));
            return rows.ToArray();
        }
    }
}
