/*
 * Loads the finale boss tuning from JSON and validates it, then turns shard and covenant levels
 * into boss health, floor attack and Pyre attack. Load prefers a config file beside the assembly
 * and otherwise reads the copy embedded in the assembly. Read builds the whole object in one pass
 * through the Array, Object, Name and Number helpers. Each helper throws InvalidDataException on
 * the first bad value, and Read then checks rules that span fields. After loading, the formulas
 * only read the plain fields, and PickWave draws one candidate group per wave from a seed,
 * repeatably for a given seed and index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    internal sealed class ClassicDivinitySettings
    {
        /// <summary>
        /// Load looks for this name inside a "config" folder next to the executing assembly.
        /// </summary>
        internal const string FileName = "classic-divinity.json";
        internal Floor[] Floors;
        internal ReturningBoss[] ReturningBosses;
        /// <summary>
        /// Indexed first by wave and then by candidate; Read guarantees each wave has at least one
        /// candidate.
        /// </summary>
        internal Group[][] Waves;
        /// <summary>
        /// Health is the base; Covenant4Health is added at covenant 4 and above, and
        /// Covenant8Health is added on top of it at 8 and above.
        /// </summary>
        internal int Health, Covenant4Health, Covenant8Health;
        internal int HealthGrowthStartsAtShards, HealthPerShardStep;
        internal int ShardsPerHealthStep, MaximumHealthSteps;
        internal int LowerAttackBonusAtShards, LowerAttackBonus;
        internal int AttackGrowthStartsAtShards, PyreAttack;
        internal int ShardsPerPyreAttackStep, MaximumPyreAttackBonus;
        internal int RelentlessAttackBonus;

        /// <summary>
        /// A missing resource throws instead of returning null, so callers get validated settings
        /// or an exception.
        /// </summary>
        internal static ClassicDivinitySettings Defaults()
        {
            using Stream resource = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("DivineWar.classic-divinity.json")
                ?? throw new InvalidDataException("Missing classic-divinity.json");
            using StreamReader reader = new(resource);
            return Read(reader.ReadToEnd());
        }

        internal static ClassicDivinitySettings Load()
        {
            string directory = System.IO.Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location);
            string path = System.IO.Path.Combine(directory, "config", FileName);
            // A config file that is present replaces the defaults completely, with no merging of
            // fields, and a malformed file throws rather than falling back.
            return !File.Exists(path) ? Defaults() : Read(File.ReadAllText(path));
        }

        internal int SharedHealth(int shards, int covenant)
        {
            // Read forces ShardsPerHealthStep to be at least 1, so this division cannot be by
            // zero. Example: start 10, step 5, maximum 4 and 27 shards give (27 - 10) / 5 = 3
            // steps.
            int steps = Math.Min(
                MaximumHealthSteps,
                Math.Max(0, shards - HealthGrowthStartsAtShards) / ShardsPerHealthStep);
            // The sum is done in long and clamped to 99999. Continuing the example with Health
            // 1000, covenant 8 bonuses of 100 and 200, and 50 per step: 1000 + 100 + 200 + 150 =
            // 1450.
            return (int)Math.Min(99999L,
                Health +
                (covenant >= 4 ? Covenant4Health : 0) +
                (covenant >= 8 ? Covenant8Health : 0) +
                (long)steps * HealthPerShardStep);
        }

        internal int FloorAttack(int floor, int shards)
        {
            // Read requires exactly three floors, so valid indices are 0 to 2.
            Floor selected = Floors[floor];
            int growth = AttackGrowth(shards, selected.ShardsPerAttackStep,
                selected.MaximumAttackBonus);
            // Only floor 0 with no step interval swaps scaling for a flat bonus once shards reach
            // the threshold. Example: Attack 40, bonus 5 at 12 shards, 15 shards gives 45.
            if (floor == 0 && selected.ShardsPerAttackStep == 0 &&
                shards >= LowerAttackBonusAtShards)
            {
                growth = LowerAttackBonus;
            }
            return Math.Min(99999, selected.Attack + growth);
        }

        /// <summary>
        /// Uses the same growth rule as the floors, with the Pyre's own interval and cap.
        /// </summary>
        internal int AttackAtPyre(int shards) => Math.Min(99999,
            PyreAttack + AttackGrowth(shards, ShardsPerPyreAttackStep,
                MaximumPyreAttackBonus));

        /// <summary>
        /// An interval of 0 turns growth off, which is the value an absent optional field gets.
        /// Example: start 10, interval 4, cap 3 and 30 shards give 20 / 4 = 5, capped to 3.
        /// </summary>
        private int AttackGrowth(int shards, int interval, int maximum) => interval == 0
            ? 0
            : Math.Min(maximum, Math.Max(0, shards - AttackGrowthStartsAtShards) / interval);

        internal Group PickWave(int index, int runSeed)
        {
            Group[] candidates = Waves[index];
            // Multiplication binds tighter than ^, so the run seed term, the wave term and the
            // constant are XORed together. Each wave therefore draws independently.
            Random source = new(runSeed * 397 ^ (index + 1) * 7919 ^ 0x4BD1A3);
            return candidates[source.Next(candidates.Length)];
        }

        internal static ClassicDivinitySettings Read(string text)
        {
            JSONClass root = ModeConfigDocument.Read(text);
            // Only the boss object, the floors and the waves are required; returningBosses may be
            // absent.
            JSONClass boss = Object(root["boss"], "boss");
            // Numbers read with a minimum of 1 (health, shardsPerHealthStep, pyreAttack) cannot be
            // zero. relentlessAttackBonus falls back to 7 when absent, while the other optional
            // numbers fall back to 0.
            ClassicDivinitySettings result = new()
            {
                Health = Number(boss, "health", 1),
                Covenant4Health = Number(boss, "covenant4Health"),
                Covenant8Health = Number(boss, "covenant8Health"),
                HealthGrowthStartsAtShards = Number(boss, "healthGrowthStartsAtShards"),
                HealthPerShardStep = Number(boss, "healthPerShardStep"),
                ShardsPerHealthStep = Number(boss, "shardsPerHealthStep", 1),
                MaximumHealthSteps = Number(boss, "maximumHealthSteps"),
                LowerAttackBonusAtShards = Number(boss, "lowerAttackBonusAtShards",
                    optional: true),
                LowerAttackBonus = Number(boss, "lowerAttackBonus", optional: true),
                AttackGrowthStartsAtShards = Number(boss,
                    "attackGrowthStartsAtShards", optional: true),
                PyreAttack = Number(boss, "pyreAttack", 1),
                ShardsPerPyreAttackStep = Number(boss, "shardsPerPyreAttackStep",
                    optional: true),
                MaximumPyreAttackBonus = Number(boss, "maximumPyreAttackBonus",
                    optional: true),
                RelentlessAttackBonus = boss["relentlessAttackBonus"] == null
                    ? 7
                    : Number(boss, "relentlessAttackBonus"),
                Floors = Array(boss["floors"], "floors").Select(node =>
                {
                    // Each floor's statuses are read the same way as a returning boss's.
                    JSONClass value = Object(node, "floor");
                    return new Floor
                    {
                        Attack = Number(value, "attack"),
                        ShardsPerAttackStep = Number(value, "shardsPerAttackStep",
                            optional: true),
                        MaximumAttackBonus = Number(value, "maximumAttackBonus",
                            optional: true),
                        Statuses = Statuses(value)
                    };
                }).ToArray(),
                ReturningBosses = Array(root["returningBosses"], "returningBosses",
                    optional: true)
                    .Select(ReadReturning).ToArray(),
                Waves = Array(root["waves"], "waves").Select(wave =>
                    Array(Object(wave, "wave")["candidates"], "candidates").Select(ReadGroup)
                        .ToArray()).ToArray()
            };
            // FloorAttack indexes floors directly, so any other count is rejected here.
            if (result.Floors.Length != 3)
                throw new InvalidDataException("The finale needs three floor profiles.");
            // Sources are compared ordinally, so names that differ only in case count as distinct.
            if (result.ReturningBosses.Select(unit => unit.Source)
                .Distinct(StringComparer.Ordinal).Count() != result.ReturningBosses.Length)
            {
                throw new InvalidDataException("Duplicate returning boss.");
            }
            return result;
        }

        private static Group ReadGroup(JSONNode node)
        {
            // The optional name lists become empty arrays, so Roster and EligibleChosen never see
            // null.
            JSONClass value = Object(node, "candidate");
            Group result = new()
            {
                Units = Names(value, "units"),
                Covenant2 = Names(value, "covenant2", optional: true),
                Chosen = Names(value, "chosen", optional: true),
                Covenant10Chosen = Names(value, "covenant10Chosen", optional: true)
            };
            // The cap counts covenant 2 additions too, because both lists can be on the field
            // together.
            if (result.Units.Length + result.Covenant2.Length > 7)
                throw new InvalidDataException("A finale group can have at most seven units.");
            // Every Chosen name, including those only eligible at covenant 10, must appear in the
            // full roster. Example: Units [A, B], Covenant2 [C], Chosen [C] passes, and
            // Covenant10Chosen [D] throws.
            if (result.EligibleChosen(10).Except(result.Roster(2), StringComparer.Ordinal).Any())
            {
                throw new InvalidDataException("A Chosen candidate must occur in its group.");
            }
            return result;
        }

        private static ReturningBoss ReadReturning(JSONNode node)
        {
            // Size must be between 1 and 6 and health at least 1; armor values default to 0.
            JSONClass value = Object(node, "returning boss");
            return new ReturningBoss
            {
                Source = Name(value["source"], "source"),
                Attack = Number(value, "attack"),
                Health = Number(value, "health", 1),
                Size = Number(value, "size", 1, 6),
                ArmorPerTurn = Number(value, "armorPerTurn", optional: true),
                ArmorTurns = Number(value, "armorTurns", optional: true),
                Statuses = Statuses(value)
            };
        }

        /// <summary>
        /// The statuses list is optional. Each entry needs a nonblank id and a count of at least 1,
        /// and repeated ids are kept as separate entries.
        /// </summary>
        private static (string id, int count)[] Statuses(JSONClass profile) =>
            Array(profile["statuses"], "statuses", true).Select(node =>
            {
                JSONClass value = Object(node, "status");
                return (Name(value["id"], "status id"), Number(value, "count", 1));
            }).ToArray();

        private static string[] Names(JSONClass obj, string key, bool optional = false) =>
            Array(obj[key], key, optional).Select(value => Name(value, key)).ToArray();

        /// <summary>
        /// A required array must be a nonempty JSON array, while an optional one may be empty or
        /// absent. Any other node type throws, even when it is optional.
        /// </summary>
        private static IEnumerable<JSONNode> Array(JSONNode node, string label,
            bool optional = false)
        {
            if (node is JSONArray array && (optional || array.Count > 0))
                return array.Childs;
            if (optional && node == null)
                return System.Array.Empty<JSONNode>();
            throw new InvalidDataException(label + " must be an array with valid entries.");
        }

        private static JSONClass Object(JSONNode node, string label) => node as JSONClass
            ?? throw new InvalidDataException(label + " must be an object.");
        /// <summary>
        /// The text must be a JSON value and not whitespace-only; it is returned untrimmed.
        /// </summary>
        private static string Name(JSONNode node, string key)
        {
            if (node is not JSONData || string.IsNullOrWhiteSpace(node.Value))
                throw new InvalidDataException(key + " must be a nonempty string.");
            return node.Value;
        }

        /// <summary>
        /// An absent optional key returns 0 without any range check. Anything else must parse as an
        /// invariant-culture integer within the bounds, so a value like 12.5 throws.
        /// </summary>
        private static int Number(JSONClass obj, string key, int min = 0, int max = 99999,
            bool optional = false)
        {
            JSONNode node = obj[key];
            if (optional && node == null)
                return 0;
            return int.TryParse(node?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int value) && value >= min && value <= max
                ? value : throw new InvalidDataException(
                    key + " must be an integer between " + min + " and " + max + ".");
        }

        /// <summary>
        /// One entry per finale floor; a ShardsPerAttackStep of 0 means the floor's attack does not
        /// scale with shards.
        /// </summary>
        internal sealed class Floor
        {
            internal int Attack, ShardsPerAttackStep, MaximumAttackBonus;
            internal (string id, int count)[] Statuses;
        }

        internal sealed class ReturningBoss
        {
            internal string Source;
            internal int Attack, Health, Size, ArmorPerTurn, ArmorTurns;
            internal (string id, int count)[] Statuses;
        }

        internal sealed class Group
        {
            internal string[] Units, Covenant2, Chosen, Covenant10Chosen;
            /// <summary>
            /// Covenant2 units join the roster from covenant 2 upward.
            /// </summary>
            internal IEnumerable<string> Roster(int covenant) => covenant < 2
                ? Units
                : Units.Concat(Covenant2);
            /// <summary>
            /// Covenant10Chosen names become eligible only at covenant 10 and above.
            /// </summary>
            internal IEnumerable<string> EligibleChosen(int covenant) => covenant < 10
                ? Chosen
                : Chosen.Concat(Covenant10Chosen);
        }
    }
}
