/*
 * Loads node-generation rules from config/divine-nodes.jsonc beside the plugin assembly, starting
 * from built-in defaults. Comments are stripped and the rest is parsed with SimpleJSON. Each key
 * present replaces its default and each absent key keeps it. A malformed value, or a result
 * outside Validate's ranges, throws InvalidDataException instead of returning partial settings,
 * while a missing file returns the defaults without validation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using I2.Loc.SimpleJSON;

namespace DivineWar;

internal sealed class DivineNodeSettings
{
    /// <summary>
    /// The default weights 1, 4, 4 and 1 total 10, so the two middle splits carry 8 of the 10.
    /// </summary>
    internal List<FusionDistribution> FusionDistributions = new()
    {
        new FusionDistribution { UnitTemples = 2, SpellSanctuaries = 2, Weight = 1 },
        new FusionDistribution { UnitTemples = 3, SpellSanctuaries = 2, Weight = 4 },
        new FusionDistribution { UnitTemples = 4, SpellSanctuaries = 2, Weight = 4 },
        new FusionDistribution { UnitTemples = 5, SpellSanctuaries = 1, Weight = 1 }
    };
    internal List<TempleKind> EarlyUtilityOrder = new() { TempleKind.Boon, TempleKind.Hoard };
    internal List<TempleKind> InitialNodePool = new() { TempleKind.Boon, TempleKind.Hoard };
    internal int CelestialShrineCount = 1;
    internal int BoonGold = 100;
    internal int BoonShards = 10;
    internal int HoardShards = 15;
    internal int HoardOfferCount = 3;

    internal static DivineNodeSettings Load()
    {
        var settings = new DivineNodeSettings();
        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
            "config", "divine-nodes.jsonc");
        if (!File.Exists(path))
        {
            return settings;
        }
        JSONNode root = JSON.Parse(StripComments(File.ReadAllText(path)));
        // A top level that is not a JSON object, such as an array, is rejected.
        if (root?.AsObject == null)
        {
            throw new InvalidDataException("Invalid divine-nodes.jsonc");
        }
        if (root["fusionDistributions"] is JSONArray fusions)
        {
            // A fusionDistributions array replaces the whole default list, and each entry must
            // supply all three integers; an empty array leaves the list empty, which Validate then
            // rejects.
            settings.FusionDistributions.Clear();
            for (int i = 0; i < fusions.Count; i++)
            {
                JSONNode rule = fusions[i];
                settings.FusionDistributions.Add(new FusionDistribution
                {
                    UnitTemples = RequiredInt(rule, "unitTemples"),
                    SpellSanctuaries = RequiredInt(rule, "spellSanctuaries"),
                    Weight = RequiredInt(rule, "weight")
                });
            }
        }
        ReadKinds(root, "earlyUtilityOrder", settings.EarlyUtilityOrder);
        ReadKinds(root, "initialNodePool", settings.InitialNodePool);
        settings.CelestialShrineCount = OptionalInt(root, "celestialShrineCount", settings.CelestialShrineCount);
        settings.BoonGold = OptionalInt(root, "boonGold", settings.BoonGold);
        settings.BoonShards = OptionalInt(root, "boonShards", settings.BoonShards);
        settings.HoardShards = OptionalInt(root, "hoardShards", settings.HoardShards);
        settings.HoardOfferCount = OptionalInt(root, "hoardOfferCount", settings.HoardOfferCount);
        settings.Validate();
        return settings;
    }

    private static int OptionalInt(JSONNode source, string key, int fallback)
    {
        // An absent key or empty value keeps the fallback; any other value must parse, so "abc"
        // throws rather than falling back.
        return string.IsNullOrEmpty(source[key].Value) ? fallback : RequiredInt(source, key);
    }

    private static int RequiredInt(JSONNode source, string key)
    {
        // Only plain integers in the invariant culture parse, so "12" passes while "12.5" or "1e3"
        // throw with the key in the message.
        if (!int.TryParse(source[key].Value, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int value))
        {
            throw new InvalidDataException("Invalid divine-nodes.jsonc: " + key);
        }
        return value;
    }

    private static void ReadKinds(JSONNode source, string key, List<TempleKind> destination)
    {
        if (!(source[key] is JSONArray array))
        {
            return;
        }
        // The destination is cleared only when the key holds an array. Names match
        // case-insensitively, so "Boon" and "HOARD" both work, and any other name throws.
        destination.Clear();
        for (int i = 0; i < array.Count; i++)
        {
            switch (array[i].Value?.ToLowerInvariant())
            {
                case "boon": destination.Add(TempleKind.Boon); break;
                case "hoard": destination.Add(TempleKind.Hoard); break;
                default: throw new InvalidDataException("Invalid divine-nodes.jsonc: " + key);
            }
        }
    }

    private void Validate()
    {
        // Exactly two pool entries that include both kinds means one Boon and one Hoard in either
        // order; CelestialShrineCount must be 0 to 4 and HoardOfferCount at least 1.
        if (FusionDistributions.Count == 0 || EarlyUtilityOrder.Count == 0 ||
            InitialNodePool.Count != 2 ||
            !InitialNodePool.Contains(TempleKind.Boon) ||
            !InitialNodePool.Contains(TempleKind.Hoard) ||
            CelestialShrineCount < 0 || CelestialShrineCount > 4 ||
            BoonGold < 0 || BoonShards < 0 || HoardShards < 0 || HoardOfferCount < 1)
        {
            throw new InvalidDataException("Invalid divine-nodes.jsonc node rules");
        }
        // Weights are summed in a long, so rules that each pass on their own, such as two weights
        // of int.MaxValue, are still rejected when their total exceeds int.MaxValue.
        long totalWeight = 0;
        foreach (FusionDistribution rule in FusionDistributions)
        {
            int total = rule.UnitTemples + rule.SpellSanctuaries;
            // Each split needs at least 2 unit temples, at least 1 spell sanctuary and 4 to 8 in
            // total, so 5 plus 1 passes while 2 plus 1 or 6 plus 3 fails.
            if (rule.UnitTemples < 2 || rule.SpellSanctuaries < 1 ||
                total < 4 || total > 8 || rule.Weight < 1)
            {
                throw new InvalidDataException("Invalid divine-nodes.jsonc fusion distribution");
            }
            totalWeight += rule.Weight;
        }
        if (totalWeight > int.MaxValue)
        {
            throw new InvalidDataException("Invalid divine-nodes.jsonc fusion weights");
        }
    }

    private static string StripComments(string input)
    {
        var output = new StringBuilder(input.Length);
        bool inString = false;
        bool escaped = false;
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // Inside a string every character is copied and a backslash escapes the next one, so
            // an escaped quote does not end the string and slashes inside it are kept.
            if (inString)
            {
                output.Append(c);
                if (escaped) escaped = false;
                else if (c == '\\') escaped = true;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') { inString = true; output.Append(c); continue; }
            // The comment is skipped up to its newline, continue then steps past that newline, and
            // the appended one stands in for it, so line breaks survive.
            if (c == '/' && i + 1 < input.Length && input[i + 1] == '/')
            {
                while (i < input.Length && input[i] != '\n') i++;
                output.Append('\n');
                continue;
            }
            if (c == '/' && i + 1 < input.Length && input[i + 1] == '*')
            {
                // Skipping starts past the opening pair and stops on the star of the closing pair,
                // which the increment and the loop step then pass. With no closing pair, the rest
                // of the input is dropped.
                i += 2;
                while (i + 1 < input.Length && (input[i] != '*' || input[i + 1] != '/')) i++;
                i++;
                continue;
            }
            output.Append(c);
        }
        return output.ToString();
    }

    internal sealed class FusionDistribution
    {
        internal int UnitTemples;
        internal int SpellSanctuaries;
        internal int Weight;
    }
}
