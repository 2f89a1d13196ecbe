/*
 * Parses an optional JSON section into an ordered list of override rules, then resolves those
 * rules for each candidate. The constructor checks every rule and throws InvalidDataException
 * naming the dotted path of the bad field. It also records the lowest cost that any rule sets.
 * ForCandidate walks the rules in order and returns the final cost together with a weight and a
 * same-wave cap for ClassicWaveBudget.
 */
using System;
using System.Collections.Generic;
using System.IO;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    // Optional data-backed rules: a rule matching the shard count, scenario,
    // wave, variant and covenant state may override a candidate's cost, weight
    // or same-wave cap. Later matching rules override earlier ones.
    internal sealed class ClassicChosenRules
    {
        internal const string Key = "classicChosenRules";
        /// <summary>
        /// Built from a null node, so when no root object results, no rules are loaded and
        /// PreferLaterWaves falls back to true.
        /// </summary>
        internal static readonly ClassicChosenRules Default = new ClassicChosenRules(null);
        internal readonly bool PreferLaterWaves;
        /// <summary>
        /// Stays int.MaxValue unless at least one loaded rule sets a cost.
        /// </summary>
        internal readonly int MinimumOverrideCost = int.MaxValue;
        private readonly List<Rule> rules = new List<Rule>();
        private sealed class Rule
        {
            internal readonly string Scenario, Variant;
            internal readonly int Wave, FromShards;
            internal readonly bool NativeCovenantChosen;
            internal readonly int? Cost, Weight, MaxPerWave;
            internal Rule(JSONNode node, string path)
            {
                var row = EnemyUnitProfile.Object(node, path)
                    ?? throw new InvalidDataException(path + " must be an object.");
                Scenario = Text("scenario"); Variant = Text("variant");
                // Wave must be at least 1 when present, and an absent wave becomes 0, meaning any
                // wave. fromShards may be 0, and an absent value also becomes 0, so the rule
                // applies at every shard count.
                Wave = Number("wave", 1) ?? 0; FromShards = Number("fromShards", 0) ?? 0;
                NativeCovenantChosen = row["nativeCovenantChosen"] != null &&
                    EnemyUnitProfile.Bool(row["nativeCovenantChosen"], path + ".nativeCovenantChosen");
                Cost = Number("cost"); Weight = Number("weight");
                MaxPerWave = Number("maxPerWave");
                if (Cost == null && Weight == null && MaxPerWave == null)
                    throw new InvalidDataException(path +
                        " must set cost, weight or maxPerWave.");

                // Absent fields give null, and present ones must reach min (1 unless stated), so
                // cost, weight and maxPerWave cannot be zero.
                int? Number(string field, int min = 1) => row[field] == null
                    ? null : (int?)ShardValue.Number(row[field], path + "." + field, min, true);
                string Text(string field)
                {
                    if (row[field] == null) return null;
                    // Only a scalar JSON value with non-blank text is accepted, and arrays or
                    // objects are rejected.
                    if (!(row[field] is JSONData) ||
                        string.IsNullOrWhiteSpace(row[field].Value))
                        throw new InvalidDataException(path + "." + field +
                            " must be a non-empty resource ID.");
                    return row[field].Value;
                }
            }
        }
        internal ClassicChosenRules(JSONNode node)
        {
            var root = EnemyUnitProfile.Object(node, Key);
            PreferLaterWaves = root?["preferLaterWaves"] == null ||
                EnemyUnitProfile.Bool(root["preferLaterWaves"],
                    Key + ".preferLaterWaves");
            if (root?["rules"] == null) return;
            if (!(root["rules"] is JSONArray array))
                throw new InvalidDataException(Key + ".rules must be an array.");
            foreach (var ruleNode in array.Childs)
            {
                // rules.Count is read before the add, so it is the rule's own index, e.g.
                // classicChosenRules.rules[2] for the third rule.
                var rule = new Rule(ruleNode, $"{Key}.rules[{rules.Count}]");
                rules.Add(rule);
                if (rule.Cost != null) MinimumOverrideCost = Math.Min(MinimumOverrideCost, rule.Cost.Value);
            }
        }
        internal (int Cost, ClassicWaveBudget.CandidateRule Rule) ForCandidate(
            string scenario, int wave, string variant, int shards,
            bool nativeCovenantChosen, int defaultCost)
        {
            int cost = defaultCost;
            int weight = 1;
            // maximum 0 with maxRule -1 means no matching rule set maxPerWave, and maxRule
            // otherwise holds the index of the last matching rule that did.
            int maximum = 0;
            int maxRule = -1;
            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                // Example: rule A {wave 3, cost 5} and rule B {fromShards 10, weight 2}. At wave 3
                // with 12 shards both match, giving cost 5 and weight 2. With 8 shards only A
                // matches, giving cost 5 and weight 1. A rule with nativeCovenantChosen needs the
                // flag set, and one without it matches either way.
                if (shards >= rule.FromShards &&
                    (rule.Scenario == null || rule.Scenario == scenario) &&
                    (rule.Wave == 0 || rule.Wave == wave) &&
                    (rule.Variant == null || rule.Variant == variant) &&
                    (!rule.NativeCovenantChosen || nativeCovenantChosen))
                {
                    cost = rule.Cost ?? cost;
                    weight = rule.Weight ?? weight;
                    if (rule.MaxPerWave != null) { maximum = rule.MaxPerWave.Value; maxRule = i; }
                }
            }
            return (cost, new ClassicWaveBudget.CandidateRule(weight, maxRule, maximum));
        }
    }
}
