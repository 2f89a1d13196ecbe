/*
 * Loads the settings for Chosen enemy units from one JSON document: unit costs, wave rules, stat
 * profiles for the classic, region and boss tables, relic rules and added triggers. Load reads
 * each section and then writes the normalized section back into the document. As a result,
 * defaults such as costs, the two starting statuses and the silence aura flag appear explicitly in
 * the document afterwards. Find gives boss profiles precedence over classic ones in classic mode.
 * DocumentKeys lists the top-level sections that Load rewrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    internal sealed class ChosenSettings
    {
        internal const string StartingStatusField = "startingStatuses";
        internal const string ClassicBossKey = "classicBossStats";
        internal const string ClassicRelicKey = "classicBossRelics";
        internal const string ClassicAddedTriggerKey = "classicChosenAddedTriggers";
        internal const string SilenceAuraField = "silenceAuraEnabled";
        internal const string ChosenSilence = "EnchanterT3_Silence_Chosen";
        private const string Forsaken = "HordeT1_Forsaken_Chosen";

        internal int Small { get; private set; } = 10;
        internal int Support { get; private set; } = 15;
        internal int Frontline { get; private set; } = 20;
        internal int MinimumCost
        {
            get
            {
                // Takes the smallest of the three unit costs and the wave rules' override cost;
                // with the defaults 10, 15 and 20 and an override cost of 12, the result is 10.
                return Math.Min(Math.Min(Small, Math.Min(Support, Frontline)), WaveRules.MinimumOverrideCost);
            }
        }
        internal ClassicChosenRules WaveRules { get; private set; } = ClassicChosenRules.Default;
        internal bool ClassicSilenceAuraEnabled { get; private set; } = true;

        /// <summary>
        /// These three tables are keyed by asset key with ordinal, case-sensitive matching, so keys
        /// differing only in case are separate entries.
        /// </summary>
        private readonly Dictionary<string, EnemyUnitProfile> classic = new Dictionary<string, EnemyUnitProfile>(StringComparer.Ordinal);
        private readonly Dictionary<string, EnemyUnitProfile> region = new Dictionary<string, EnemyUnitProfile>(StringComparer.Ordinal);
        private readonly Dictionary<string, EnemyUnitProfile> bosses = new Dictionary<string, EnemyUnitProfile>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an asset key to the integer-keyed relic rules that ReadRelic parsed from that
        /// asset's entry under classicBossRelics.
        /// </summary>
        internal readonly Dictionary<string, Dictionary<int, EnemyUnitProfile.RelicRule>> Relics =
            new Dictionary<string, Dictionary<int, EnemyUnitProfile.RelicRule>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<AddedTrigger>> AddedTriggers =
            new Dictionary<string, List<AddedTrigger>>(StringComparer.Ordinal);

        /// <summary>
        /// One parsed added-trigger row. Stacks is set only for the two add-status effects and
        /// Amount only for the two buff effects; the other field stays 0.
        /// </summary>
        internal sealed class AddedTrigger
        {
            internal int Kind;
            internal int TargetMode;
            internal int TargetTeam;
            internal int Amount;
            internal string Effect;
            internal string Status;
            internal string Chinese;
            internal string English;
            internal int Stacks;
        }

        /// <summary>
        /// In classic mode the boss table is checked first, so a key present in both the boss and
        /// classic tables resolves to the boss profile. Region mode never consults bosses. Returns
        /// null when the key is not found.
        /// </summary>
        internal EnemyUnitProfile Find(string assetKey, bool isClassic)
        {
            EnemyUnitProfile profile;
            if (isClassic && bosses.TryGetValue(assetKey, out profile))
                return profile;
            return (isClassic ? classic : region).TryGetValue(assetKey, out profile) ? profile : null;
        }

        internal static ChosenSettings Load(JSONClass document)
        {
            ChosenSettings result = new ChosenSettings();
            // A missing costs section is replaced by an empty object, so every cost falls back to
            // its default and is then written back.
            JSONClass costs = EnemyUnitProfile.Object(document["classicChosenCosts"], "classicChosenCosts") ?? new JSONClass();
            result.Small = ReadCost(costs, "small", result.Small);
            result.Support = ReadCost(costs, "support", result.Support);
            result.Frontline = ReadCost(costs, "frontline", result.Frontline);
            document["classicChosenCosts"] = costs;
            JSONClass rules = EnemyUnitProfile.Object(document["classicChosenRules"], "classicChosenRules") ?? new JSONClass();
            result.WaveRules = new ClassicChosenRules(rules);
            document["classicChosenRules"] = rules;
            JSONClass rows = EnemyUnitProfile.Object(document["classicChosenStats"], "classicChosenStats") ?? new JSONClass();
            // The default statuses are injected before ReadProfiles reads classicChosenStats, so
            // these two units get a starting status even when the document omits them. A
            // startingStatuses field already present is left untouched.
            SetDefaultStatus(rows, Forsaken, "multistrike", 1);
            JSONClass silence = SetDefaultStatus(rows, ChosenSilence, "stealth", 1);
            // The aura flag is read from the same row that SetDefaultStatus returned for the
            // silence unit.
            result.ClassicSilenceAuraEnabled = EnemyUnitProfile.Bool(
                silence[SilenceAuraField], SilenceAuraField);
            // When the field is absent, true is stored in the row afterwards, so the written-back
            // document records the flag explicitly.
            if (silence[SilenceAuraField] == null)
                silence[SilenceAuraField] = new JSONData(true);
            document["classicChosenStats"] = rows;
            // Each table is filled through Dictionary.Add into the matching field, and each
            // section is written back by ReadProfiles.
            ReadProfiles(document, "classicChosenStats", result.classic);
            ReadProfiles(document, "regionChosenStats", result.region);
            ReadProfiles(document, ClassicBossKey, result.bosses);
            JSONClass relics = EnemyUnitProfile.Object(document[ClassicRelicKey], ClassicRelicKey) ?? new JSONClass();
            // Each relic entry's path, "classicBossRelics.<asset>", is passed so that parse errors
            // name the offending asset.
            foreach (KeyValuePair<string, JSONNode> child in relics)
                result.Relics.Add(child.Key,
                    EnemyUnitProfile.ReadRelic(child.Value, ClassicRelicKey + "." + child.Key));
            document[ClassicRelicKey] = relics;
            JSONClass additions = EnemyUnitProfile.Object(document[ClassicAddedTriggerKey], ClassicAddedTriggerKey) ?? new JSONClass();
            foreach (KeyValuePair<string, JSONNode> child in additions)
                result.AddedTriggers.Add(child.Key, ReadAddedTriggers(child.Key, child.Value));
            document[ClassicAddedTriggerKey] = additions;
            return result;
        }

        /// <summary>
        /// These are the top-level section names that Load reads and rewrites.
        /// </summary>
        internal static readonly string[] DocumentKeys = {
            "classicChosenCosts", "classicChosenRules", "classicChosenStats",
            "regionChosenStats", ClassicBossKey, ClassicRelicKey, ClassicAddedTriggerKey,
        };
        /// <summary>
        /// The node must be a JSON array. Each entry needs one of four supported effect names and
        /// non-blank zh and en descriptions, and the two add-status effects also need a status ID.
        /// Any violation throws InvalidDataException with the asset's path.
        /// </summary>
        private static List<AddedTrigger> ReadAddedTriggers(string asset, JSONNode node)
        {
            List<AddedTrigger> result = new List<AddedTrigger>();
            string path = ClassicAddedTriggerKey + "." + asset;
            JSONArray rows = node as JSONArray;
            if (!(node is JSONArray))
                throw new InvalidDataException(path + " must be an array.");
            foreach (JSONNode entry in rows.Childs)
            {
                JSONClass row = EnemyUnitProfile.Object(entry, path);
                // Reads an integer field with the given minimum, using the field's full path for
                // error messages.
                int ReadInt(string key, int minimum) {
                    return (int)ShardValue.Number(row[key], path + "." + key, minimum, true);
                }
                string effect = row?["effect"]?.Value;
                if (effect != "CardEffectAddStatusEffect" && effect != "CardEffectAddStatusEffectIfNoPlayerUnits" &&
                    effect != "CardEffectBuffDamage" && effect != "CardEffectBuffMaxHealth")
                    throw new InvalidDataException(path + " has an unsupported effect.");
                // Add-status effects read "stacks" with a minimum of 1 and leave Amount at 0. The
                // buff effects instead read "amount" with a minimum of 1 and leave Stacks at 0.
                bool addsStatus = effect == "CardEffectAddStatusEffect" || effect == "CardEffectAddStatusEffectIfNoPlayerUnits";
                string statusId = row["status"]?.Value;
                string chinese = row["zh"]?.Value, english = row["en"]?.Value;
                if (string.IsNullOrWhiteSpace(chinese) || string.IsNullOrWhiteSpace(english) ||
                    (addsStatus && string.IsNullOrWhiteSpace(statusId)))
                    throw new InvalidDataException(
                        path + " requires a description and the effect's status ID.");
                result.Add(new AddedTrigger
                {
                    Kind = ReadInt("trigger", 0), TargetMode = ReadInt("target", 0),
                    TargetTeam = ReadInt("team", 0), Effect = effect,
                    Status = statusId, Chinese = chinese, English = english,
                    Stacks = addsStatus ? ReadInt("stacks", 1) : 0,
                    Amount = addsStatus ? 0 : ReadInt("amount", 1),
                });
            }
            return result;
        }

        /// <summary>
        /// An absent key yields the fallback; a present key is read with a minimum of 1. The value
        /// is written back in both cases, so a costs object without "small" ends up containing
        /// "small": 10.
        /// </summary>
        private static int ReadCost(JSONClass costs, string key, int fallback)
        {
            int value = costs[key] == null ? fallback : (int)ShardValue.Number(costs[key], key, 1, true);
            costs[key] = new JSONData(value);
            return value;
        }

        /// <summary>
        /// A missing section becomes empty. Every row must be an object under a non-blank key, or
        /// InvalidDataException names the section, and the section is written back to the document
        /// afterwards.
        /// </summary>
        private static void ReadProfiles(JSONClass document, string key, Dictionary<string, EnemyUnitProfile> destination)
        {
            JSONClass rows = EnemyUnitProfile.Object(document[key], key) ?? new JSONClass();
            foreach (KeyValuePair<string, JSONNode> child in rows)
            {
                string path = key + "." + child.Key;
                JSONClass row = EnemyUnitProfile.Object(child.Value, path);
                if (string.IsNullOrWhiteSpace(child.Key) || row == null)
                    throw new InvalidDataException("Invalid enemy unit row in " + key);
                destination.Add(child.Key, EnemyUnitProfile.Read(row, path));
            }
            document[key] = rows;
        }

        /// <summary>
        /// Ensures a row exists for the unit and adds a one-element startingStatuses array of
        /// {status, stacks} only when that field is absent. The row is returned so the caller can
        /// read further fields from it.
        /// </summary>
        private static JSONClass SetDefaultStatus(JSONClass rows, string unit, string status, int stacks)
        {
            JSONClass row = EnemyUnitProfile.Object(rows[unit], unit) ?? new JSONClass();
            if (row[StartingStatusField] == null)
            {
                JSONArray statuses = new JSONArray();
                statuses.Add(new JSONClass { { "status", new JSONData(status) }, { "stacks", new JSONData(stacks) } });
                row[StartingStatusField] = statuses;
            }
            rows[unit] = row;
            return row;
        }
    }
}
