/*
 * Parses enemy-unit, relic and boss stat-growth data from JSON into values that depend on a shard
 * count, and works those values out for a given count. ShardValue.Read turns either a bare number
 * or a curve object (stepped or interpolated, with an optional linear extension, or a tier table)
 * into a ShardValue. Every field goes through Number, which throws InvalidDataException naming the
 * JSON path. EnemyUnitProfile.Read walks a unit row through Rows, IndexedRows, StatusesFrom,
 * ValuesFrom and ReadTriggers. Entries are keyed by their explicit "index" field or status ID, and
 * duplicates are rejected. BossStatProfile adds shard curves and covenant bonuses to a native stat
 * and clamps the result into int range.
 */
using System;
using System.Collections.Generic;
using System.IO;
using I2.Loc.SimpleJSON;
namespace DivineWar
{
    /// <summary>
    /// Holds one of three shapes: flat (no step, no tiers), a stepped curve with an optional
    /// extension, or a tier table, which takes priority in At.
    /// </summary>
    internal readonly struct ShardValue
    {
        internal readonly double Base;
        readonly double perStep, max, min, extensionMax;
        readonly int shardsPerStep, extensionFrom, extensionTo;
        readonly bool interpolate;
        /// <summary>
        /// Read keeps thresholds strictly ascending, and At's early break depends on that order.
        /// </summary>
        readonly (int threshold, double value)[] tiers;
        /// <summary>
        /// A flat value read from a bare number has zero perStep, no extension and no tiers, so
        /// this is false for it.
        /// </summary>
        internal bool VariesWithShards => perStep != 0 || extensionTo != 0 || tiers != null;
        ShardValue(double value, int step, double change, double ceiling, double minimum,
            bool interpolate = false, int extensionFrom = 0, int extensionTo = 0, double extensionMax = 0,
            (int threshold, double value)[] tiers = null)
        {
            Base = value; shardsPerStep = step; perStep = change; max = ceiling; min = minimum;
            this.interpolate = interpolate; this.extensionFrom = extensionFrom;
            this.extensionTo = extensionTo; this.extensionMax = extensionMax; this.tiers = tiers;
        }
        /// <summary>
        /// With tiers, the result is the value of the last tier whose threshold is at or below
        /// shards, and Base otherwise. Example: base 2 and tiers (3,5),(6,9) give 2 at shards 2, 5
        /// at 4 and 9 at 7.
        /// </summary>
        internal double At(int shards)
        {
            if (tiers != null)
            {
                double result = Base;
                foreach (var tier in tiers)
                {
                    if (shards < tier.threshold) break;
                    result = tier.value;
                }
                return result;
            }
            // Beyond extensionFrom, the value rises linearly from the regular value there toward
            // extensionMax and is truncated. Example: regular 8 at from 10, to 16, extensionMax
            // 20, shards 13 gives 8 + trunc(3*12/6) = 14.
            if (extensionTo == 0 || shards <= extensionFrom) return RegularAt(shards);
            // extensionMax is not clamped by max, so the extension can carry the value above the
            // regular ceiling.
            if (shards >= extensionTo) return extensionMax;
            double from = RegularAt(extensionFrom);
            return from + Math.Truncate((shards - extensionFrom) * (extensionMax - from) / (extensionTo - extensionFrom));
        }
        double RegularAt(int shards)
        {
            // With no step the value is constant and is returned without clamping.
            if (shardsPerStep == 0) return Base;
            // Negative shard counts are treated as zero.
            int shardCount = Math.Max(0, shards);
            // Stepped mode counts only complete steps, while interpolate spreads the change over
            // each shard. Example: perStep 2 every 3 shards at shards 5 gives 1*2 = 2 stepped and
            // trunc(10/3) = 3 interpolated.
            double increase = interpolate ? Math.Truncate(shardCount * perStep / shardsPerStep) : shardCount / shardsPerStep * perStep;
            // The floor is the same minimum the value was validated against in Read.
            return Math.Max(min, Math.Min(max, Base + increase));
        }
        /// <summary>
        /// An absent node gives null so callers can tell a missing field apart. min bounds every
        /// number read and later floors the curve, and whole requires integers.
        /// </summary>
        internal static ShardValue? Read(JSONNode node, string path, int min = int.MinValue, bool whole = true)
        {
            if (node == null) return null;
            var curve = node as JSONClass;
            // A bare number becomes a flat value whose ceiling equals itself.
            if (curve == null)
            {
                double flat = Number(node, path, min, whole);
                return new ShardValue(flat, 0, 0, flat, min);
            }
            double baseValue = Number(curve["base"], path + ".base", min, whole);
            // A tier table cannot be combined with any step or extension field, so only one mode
            // ever applies.
            if (curve["tiers"] != null)
            {
                var entries = curve["tiers"] as JSONArray;
                if (entries == null || entries.Count == 0 || curve["shardsPerStep"] != null || curve["perStep"] != null || curve["max"] != null || curve["interpolate"] != null || curve["extension"] != null)
                    throw new InvalidDataException(path + ".tiers requires a non-empty list with no other curve fields.");
                var values = new List<(int threshold, double value)>();
                // previous starts at 0 and thresholds must be at least 1, so the first tier can
                // begin at shard 1 and each later one must be higher.
                int previous = 0;
                foreach (JSONNode entry in entries.Childs)
                {
                    string entryPath = string.Format("{0}.tiers[{1}]", path, values.Count);
                    var row = EnemyUnitProfile.Object(entry, entryPath);
                    int threshold = (int)Number(row != null ? row["fromShards"] : null, entryPath + ".fromShards", 1, true);
                    if (threshold <= previous)
                        throw new InvalidDataException(entryPath + ".fromShards must be greater than the previous threshold.");
                    // A tier value only has to meet min, so it may be lower than base or than an
                    // earlier tier.
                    values.Add((threshold, Number(row["value"], entryPath + ".value", min, whole)));
                    previous = threshold;
                }
                return new ShardValue(baseValue, 0, 0, baseValue, min, false, 0, 0, 0, values.ToArray());
            }
            // Number throws on an absent node, so a curve object must always give shardsPerStep,
            // perStep and max. A step of 0 is allowed only with perStep 0.
            int step = (int)Number(curve["shardsPerStep"], path + ".shardsPerStep", 0, true);
            // perStep may be negative, which lets a curve fall toward min.
            double change = Number(curve["perStep"], path + ".perStep", int.MinValue, whole);
            double ceiling = Number(curve["max"], path + ".max", min, whole);
            if (ceiling < baseValue || (step == 0 && change != 0))
                throw new InvalidDataException(path + " requires max >= base and a positive shard step when perStep is nonzero.");
            // The null check comes first because Bool treats an absent field as true, while
            // interpolation should default to off.
            bool smooth = curve["interpolate"] != null && EnemyUnitProfile.Bool(curve["interpolate"], path + ".interpolate");
            var value = new ShardValue(baseValue, step, change, ceiling, min, smooth);
            string extensionPath = path + ".extension";
            var extension = EnemyUnitProfile.Object(curve["extension"], extensionPath);
            if (extension == null) return value;
            // The extension is checked against value.At(from), which is computed on the curve
            // without the extension.
            int from = (int)Number(extension["fromShards"], extensionPath + ".fromShards", 1, true);
            int to = (int)Number(extension["toShards"], extensionPath + ".toShards", 1, true);
            double extensionMax = Number(extension["max"], extensionPath + ".max", min, whole);
            if (to <= from || extensionMax < value.At(from))
                throw new InvalidDataException(extensionPath + " requires toShards > fromShards and max >= the value at fromShards.");
            return new ShardValue(baseValue, step, change, ceiling, min,
                smooth, from, to, extensionMax);
        }
        /// <summary>
        /// Accepts only JSON leaf values, parsed with the invariant culture so "1.5" reads the same
        /// under every locale. It rejects values below minimum, values above int.MaxValue, and
        /// fractions when whole is set.
        /// </summary>
        internal static double Number(JSONNode node, string path, int minimum, bool whole)
        {
            double number;
            if (!(node is JSONData) || !double.TryParse(node.Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number) || number < minimum || number > int.MaxValue
                || (whole && number != Math.Truncate(number)))
                throw new InvalidDataException(path + " must be a " + (whole ? "whole" : "finite") + " number >= " + minimum + ".");
            return number;
        }
    }
    /// <summary>
    /// Holds the parsed per-unit overrides. The nested rule classes are plain containers that
    /// ReadTriggers and ReadRelic fill in.
    /// </summary>
    internal sealed class EnemyUnitProfile
    {
        internal const string StatusKey = "startingStatuses", TriggerKey = "triggers";
        /// <summary>
        /// These lists name the only numeric fields ValuesFrom accepts. Names in an int list are
        /// read as whole numbers, and names in a float list may be fractional.
        /// </summary>
        internal static readonly string[] EffectIntFields = { "paramInt", "additionalParamInt", "additionalParamInt1", "paramMinInt", "paramMaxInt" };
        internal static readonly string[] EffectFloatFields = { "paramFloat", "paramMultiplier" };
        internal static readonly string[] UpgradeIntFields = { "bonusDamage", "bonusHP", "unhealedBonusHP", "bonusHeal", "bonusSize", "bonusEquipment", "bonusUpgradeSlotCount", "costReduction", "xCostReduction" };
        internal static readonly string[] RelicIntFields = { "paramInt", "paramInt2", "paramInt3", "paramMinInt", "paramMaxInt", "relicScalingCount" };
        internal static readonly string[] RelicFloatFields = { "paramFloat" };
        /// <summary>
        /// Attack and Health are null when the row omits them.
        /// </summary>
        internal ShardValue? Attack, Health;
        internal Dictionary<string, ShardValue> Statuses;
        internal readonly Dictionary<int, TriggerRule> Triggers = new Dictionary<int, TriggerRule>();
        /// <summary>
        /// Keyed by each bossActionGroups entry's index, and holds how many repeats that group
        /// gets.
        /// </summary>
        internal readonly Dictionary<int, ShardValue> BossRepeats = new Dictionary<int, ShardValue>();
        internal BossStatProfile BossStats;
        internal static EnemyUnitProfile Read(JSONClass row, string path)
        {
            // Attack may go down to 0, but health must be at least 1.
            var result = new EnemyUnitProfile
            {
                Attack = ShardValue.Read(row["attack"], path + ".attack", 0), Health = ShardValue.Read(row["health"], path + ".health", 1),
                Statuses = StatusesFrom(row[StatusKey], path + "." + StatusKey)
            };
            ReadTriggers(row[TriggerKey], path + "." + TriggerKey, result.Triggers);
            foreach (var group in IndexedRows(row["bossActionGroups"], path + ".bossActionGroups"))
                result.BossRepeats.Add(group.index, ShardValue.Read(group.node["repeats"], group.path + ".repeats", 0) ?? throw new InvalidDataException(group.path + " requires repeats."));
            // Stays null when the row has no bossStatGrowth.
            result.BossStats = BossStatProfile.Read(row["bossStatGrowth"], path + ".bossStatGrowth");
            return result;
        }
        /// <summary>
        /// Shared by unit triggers and relic triggers. Each trigger's effects are keyed by their
        /// own index inside that trigger.
        /// </summary>
        static void ReadTriggers(JSONNode entries, string path, Dictionary<int, TriggerRule> destination)
        {
            foreach (var entry in IndexedRows(entries, path))
            {
                var trigger = new TriggerRule
                {
                    Kind = entry.node["kind"] == null ? (int?)null : (int)ShardValue.Number(entry.node["kind"], entry.path + ".kind", 0, true),
                    Enabled = Bool(entry.node["enabled"], entry.path + ".enabled"),
                    Threshold = ShardValue.Read(entry.node["threshold"], entry.path + ".threshold", 0)
                };
                foreach (var effectRow in IndexedRows(entry.node["effects"], entry.path + ".effects"))
                {
                    var effect = new EffectRule
                    {
                        Kind = effectRow.node["kind"] == null ? null : String(effectRow.node["kind"], effectRow.path + ".kind"),
                        Enabled = Bool(effectRow.node["enabled"], effectRow.path + ".enabled"),
                        Statuses = StatusesFrom(effectRow.node["statuses"], effectRow.path + ".statuses"),
                        Values = ValuesFrom(effectRow.node["values"], effectRow.path + ".values", EffectIntFields, EffectFloatFields)
                    };
                    var upgrade = Object(effectRow.node["cardUpgrade"], effectRow.path + ".cardUpgrade");
                    // The card upgrade is optional, and Upgrade stays null without it. Upgrade
                    // values allow only whole-number fields.
                    if (upgrade != null) effect.Upgrade = new UpgradeRule
                    {
                        Kind = upgrade["kind"] == null ? null : String(upgrade["kind"], effectRow.path + ".cardUpgrade.kind"),
                        Values = ValuesFrom(upgrade["values"], effectRow.path + ".cardUpgrade.values", UpgradeIntFields, Array.Empty<string>()),
                        Statuses = StatusesFrom(upgrade["statuses"], effectRow.path + ".cardUpgrade.statuses")
                    };
                    trigger.Effects.Add(effectRow.index, effect);
                }
                destination.Add(entry.index, trigger);
            }
        }
        /// <summary>
        /// Reads a relic array into rules keyed by index. Each relic may carry its own triggers,
        /// parsed the same way as unit triggers.
        /// </summary>
        internal static Dictionary<int, RelicRule> ReadRelic(JSONNode node, string path)
        {
            var result = new Dictionary<int, RelicRule>();
            foreach (var entry in IndexedRows(node, path))
            {
                var relic = new RelicRule
                {
                    Kind = entry.node["kind"] == null ? null : String(entry.node["kind"], entry.path + ".kind"),
                    Values = ValuesFrom(entry.node["values"], entry.path + ".values", RelicIntFields, RelicFloatFields),
                    Statuses = StatusesFrom(entry.node["statuses"], entry.path + ".statuses"),
                    Triggers = new Dictionary<int, TriggerRule>()
                };
                ReadTriggers(entry.node["triggers"], entry.path + ".triggers", relic.Triggers);
                result.Add(entry.index, relic);
            }
            return result;
        }
        /// <summary>
        /// Rejects any field not named in either list. Example: with the effect lists,
        /// "paramFloat": 1.5 is accepted, while "paramInt": 1.5 fails the whole-number check.
        /// </summary>
        static Dictionary<string, ShardValue> ValuesFrom(JSONNode node, string path, string[] ints, string[] fractions)
        {
            var result = new Dictionary<string, ShardValue>(StringComparer.Ordinal);
            var values = Object(node, path);
            if (values != null) foreach (KeyValuePair<string, JSONNode> pair in values)
            {
                bool whole = Array.IndexOf(ints, pair.Key) >= 0;
                bool fraction = Array.IndexOf(fractions, pair.Key) >= 0;
                if (!whole && !fraction) throw new InvalidDataException(path + " has an unsupported effect field " + pair.Key + ".");
                result.Add(pair.Key, ShardValue.Read(pair.Value, path + "." + pair.Key, int.MinValue, whole).Value);
            }
            return result;
        }
        /// <summary>
        /// Expects an array of {status, stacks} objects. IDs are trimmed and compared ordinally, so
        /// they are case-sensitive.
        /// </summary>
        static Dictionary<string, ShardValue> StatusesFrom(JSONNode node, string path)
        {
            var result = new Dictionary<string, ShardValue>(StringComparer.Ordinal);
            foreach (var status in Rows(node, path))
            {
                string id = String(status["status"], path + ".status");
                var stacks = ShardValue.Read(status["stacks"], path + "." + id, 0);
                // Duplicates are caught after trimming, so " burn" and "burn" collide.
                if (stacks == null || result.ContainsKey(id)) throw new InvalidDataException(path + " requires stacks and unique status IDs.");
                result.Add(id, stacks.Value);
            }
            return result;
        }
        /// <summary>
        /// Validation is lazy. Index errors surface during the caller's loop, after earlier entries
        /// may already have been added to its dictionary. The error path uses the declared index,
        /// not the array position.
        /// </summary>
        static IEnumerable<(int index, JSONClass node, string path)> IndexedRows(JSONNode node, string path)
        {
            var indexes = new HashSet<int>();
            foreach (var row in Rows(node, path))
            {
                int index = (int)ShardValue.Number(row["index"], path + ".index", 0, true);
                if (!indexes.Add(index)) throw new InvalidDataException(path + " requires unique indexes.");
                yield return (index, row, path + "[" + index + "]");
            }
        }
        /// <summary>
        /// An absent node yields nothing. A present node must be an array, and every element of it
        /// must be an object.
        /// </summary>
        static IEnumerable<JSONClass> Rows(JSONNode node, string path)
        {
            if (node == null) yield break;
            var rows = node as JSONArray;
            if (rows == null) throw new InvalidDataException(path + " must be an array.");
            foreach (JSONNode row in rows.Childs) yield return Object(row, path) ?? throw new InvalidDataException(path + " requires object entries.");
        }
        /// <summary>
        /// Rejects blank or whitespace-only names and returns the name trimmed.
        /// </summary>
        static string String(JSONNode node, string path)
        {
            if (!(node is JSONData) || string.IsNullOrWhiteSpace(node.Value)) throw new InvalidDataException(path + " requires a name.");
            return node.Value.Trim();
        }
        /// <summary>
        /// null passes through as null. Any other node that is not an object throws.
        /// </summary>
        internal static JSONClass Object(JSONNode node, string path) { return node == null ? null : node as JSONClass ?? throw new InvalidDataException(path + " must be an object."); }
        internal static bool Bool(JSONNode node, string path)
        {
            // An absent flag defaults to true. bool.TryParse accepts "true" and "false" in any
            // letter case.
            if (node == null) return true;
            bool value;
            if (!(node is JSONData) || !bool.TryParse(node.Value, out value)) throw new InvalidDataException(path + " must be true or false.");
            return value;
        }
        internal sealed class TriggerRule
        {
            internal int? Kind;
            internal bool Enabled;
            /// <summary>
            /// Null when the trigger has no threshold field.
            /// </summary>
            internal ShardValue? Threshold;
            internal readonly Dictionary<int, EffectRule> Effects = new Dictionary<int, EffectRule>();
        }
        internal sealed class EffectRule
        {
            internal string Kind;
            internal bool Enabled;
            internal Dictionary<string, ShardValue> Statuses, Values;
            internal UpgradeRule Upgrade;
        }
        internal sealed class UpgradeRule
        {
            internal string Kind;
            internal Dictionary<string, ShardValue> Values, Statuses;
        }
        internal sealed class RelicRule
        {
            internal string Kind;
            internal Dictionary<string, ShardValue> Values, Statuses;
            internal Dictionary<int, TriggerRule> Triggers;
        }
    }
    /// <summary>
    /// Reads stat growth for attack and health with the same StatRule shape.
    /// </summary>
    internal sealed class BossStatProfile
    {
        readonly StatRule attack, health;
        /// <summary>
        /// Either stat object may be absent. StatRule then gets a null row and uses a 100 percent
        /// correction with no curves.
        /// </summary>
        BossStatProfile(JSONClass row, string path)
        {
            attack = new StatRule(EnemyUnitProfile.Object(row["attack"], path + ".attack"), path + ".attack");
            health = new StatRule(EnemyUnitProfile.Object(row["health"], path + ".health"), path + ".health");
        }
        /// <summary>
        /// The minimums are 0 for attack and 1 for health, matching the bounds
        /// EnemyUnitProfile.Read uses.
        /// </summary>
        internal (int attack, int health) At(long nativeAttack, long nativeHealth, int shards, int covenant)
        {
            return (attack.At(nativeAttack, shards, covenant, 0), health.At(nativeHealth, shards, covenant, 1));
        }
        internal static BossStatProfile Read(JSONNode node, string path) { return node == null ? null : new BossStatProfile(EnemyUnitProfile.Object(node, path), path); }
        readonly struct StatRule
        {
            readonly double correction;
            readonly ShardValue? regular, covenant4, covenant8;
            internal StatRule(JSONClass row, string path)
            {
                // correctionPercent may be fractional and defaults to 100, which leaves the stat
                // unchanged.
                correction = row?["correctionPercent"] == null ? 100 : ShardValue.Number(row["correctionPercent"], path + ".correctionPercent", 0, false);
                regular = ShardValue.Read(row?["baseShards"], path + ".baseShards", 0);
                covenant4 = ShardValue.Read(row?["covenant4Shards"], path + ".covenant4Shards", 0);
                covenant8 = ShardValue.Read(row?["covenant8Shards"], path + ".covenant8Shards", 0);
            }
            internal int At(long native, int shards, int covenant, int minimum)
            {
                // The correction scales only the native stat plus the regular curve. Covenant
                // bonuses are added afterward without scaling. Example: native 50, regular 30 and
                // correction 110 give floor(80*110/100) = 88.
                double value = Math.Floor((native + (regular?.At(shards) ?? 0)) * correction / 100);
                // The tiers stack: covenant 8 or more adds both the covenant4 and covenant8
                // bonuses.
                if (covenant >= 4) value += covenant4?.At(shards) ?? 0;
                if (covenant >= 8) value += covenant8?.At(shards) ?? 0;
                // Clamping before the cast keeps large natives from overflowing int. A negative
                // total is raised to the stat's minimum.
                return (int)Math.Max(minimum, Math.Min(int.MaxValue, value));
            }
        }
    }
}
