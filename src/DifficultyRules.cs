/*
 * Parses and queries a difficulty code. The code is JSON with schemaVersion 1, a name, a mode, and
 * optional overall and encounters arrays whose rows set percentage values for difficulty fields
 * over a range of battles, optionally limited to a scenario and unit. Parse validates strictly and
 * sorts rows from general to specific, so Find, scanning backwards, returns the most specific
 * match. Canonical and Preview render the rows as JSON and as display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using I2.Loc.SimpleJSON;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DivineWar
{
    /// <summary>
    /// Declaration order matters: Preview sorts values by it, and the zero-allowed check compares
    /// fields against BaseAttack.
    /// </summary>
    internal enum DifficultyField
    {
        BaseHealth, ChosenHealth, BossHealth, BaseAttack, ChosenAttack, BossAttack, ChosenBudget,
        BaseHealthShardGrowth, BossHealthShardGrowth, HeavyHealthShardGrowth
    }

    internal sealed class DifficultyRules
    {
        private static readonly DifficultyField[] Fields =
            (DifficultyField[])Enum.GetValues(typeof(DifficultyField));
        /// <summary>
        /// Maps JSON property names back to fields, using the names that Key builds.
        /// </summary>
        private static readonly Dictionary<string, DifficultyField> Keys =
            Fields.ToDictionary(Key, StringComparer.Ordinal);
        /// <summary>
        /// Lowercases the first letter and appends "Percent", so BaseHealth becomes
        /// "baseHealthPercent".
        /// </summary>
        internal static string Key(DifficultyField field)
        {
            string name = field.ToString();
            return char.ToLowerInvariant(name[0]) + name.Substring(1) + "Percent";
        }

        internal static string DocumentKey(bool classic)
        {
            return classic ? "difficultyCodeClassic" : "difficultyCodeRegion";
        }

        private sealed class Row
        {
            internal int From, To;
            internal string Scenario, Unit;
            internal Dictionary<DifficultyField, int> Values;
            /// <summary>
            /// The battle range is inclusive. A scenario filter matches either the scenario name or
            /// the asset name, and a null scenario or unit acts as a wildcard.
            /// </summary>
            internal bool Matches(int battle, string scenario, string asset, string unit)
            {
                return battle >= From && battle <= To &&
                       (Scenario == null || Scenario == scenario || Scenario == asset) &&
                       (Unit == null || Unit == unit);
            }
        }
        private readonly Row[] rows;
        internal readonly string Name;
        internal readonly bool Classic;
        internal readonly bool IsNeutral;

        private DifficultyRules(string name, bool classic, Row[] rows)
        {
            Name = name;
            Classic = classic;
            this.rows = rows;
            // True when no row holds a value other than 100, which includes a code with no rows at
            // all.
            IsNeutral = !rows.Any(row => row.Values.Values.Any(value => value != 100));
        }

        internal static DifficultyRules Parse(string code)
        {
            // Blank codes and codes longer than 32768 characters are rejected before any parsing.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 32768)
                throw new InvalidDataException(DivineText.Get("difficulty.codeSize"));
            // A leading byte-order mark is stripped, and nesting deeper than 8 levels or repeated
            // property names make loading fail.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(code.TrimStart('\uFEFF'))))
            {
                reader.MaxDepth = 8;
                JObject document = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error,
                });
                // After the object only comments may follow; any other trailing token is rejected,
                // reported under schemaVersion.
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment) throw Invalid("schemaVersion");
                foreach (JProperty property in document.Properties())
                    if (property.Name != "schemaVersion" && property.Name != "name" &&
                        property.Name != "mode" && property.Name != "overall" &&
                        property.Name != "encounters")
                        throw Invalid(property.Name);
                Integer(document["schemaVersion"], "schemaVersion", 1, 1);
                string name = ReadString(document["name"], "name", 60);
                string mode = ReadString(document["mode"], "mode", 7);
                if (mode != "classic" && mode != "region") throw Invalid("mode");
                IEnumerable<Row> rows = ParseRows(document["overall"], false, mode == "classic")
                    .Concat(ParseRows(document["encounters"], true, mode == "classic"));
                // OrderBy is stable, giving overall rows rank 0, scenario rows rank 1 and unit
                // rows rank 2, with the original order kept within a rank.
                return new DifficultyRules(name, mode == "classic", rows.OrderBy(row =>
                    row.Unit != null ? 2 : row.Scenario != null ? 1 : 0).ToArray());
            }
        }

        /// <summary>
        /// An absent table yields no rows. A present table must be an array of at most 128 objects.
        /// </summary>
        private static IEnumerable<Row> ParseRows(JToken token, bool encounters, bool classic)
        {
            if (token == null) yield break;
            string table = encounters ? "encounters" : "overall";
            JArray rules = token as JArray;
            if (rules == null || rules.Count > 128) throw Invalid(table);
            foreach (JToken child in rules)
            {
                JObject rule = child as JObject;
                if (rule == null) throw Invalid(table);
                // Classic runs have 8 battles and region runs 10. fromBattle defaults to 1 and
                // toBattle to the maximum but cannot be below fromBattle, so a region row with
                // only fromBattle 4 covers battles 4 to 10.
                int battleMax = classic ? 8 : 10;
                int from = rule["fromBattle"] == null ? 1 : Integer(rule["fromBattle"], "fromBattle", 1, battleMax);
                int to = rule["toBattle"] == null ? battleMax : Integer(rule["toBattle"], "toBattle", from, battleMax);
                // Encounter rows require a scenario while the unit is optional; overall rows have
                // neither.
                string scenario = encounters ? ReadString(rule["scenario"], "scenario", 160) : null;
                string unit = encounters && rule["unit"] != null ? ReadString(rule["unit"], "unit", 160) : null;
                Dictionary<DifficultyField, int> values = new Dictionary<DifficultyField, int>();
                foreach (JProperty property in rule.Properties())
                {
                    if (property.Name == "fromBattle" || property.Name == "toBattle" ||
                        (encounters && (property.Name == "scenario" || property.Name == "unit"))) continue;
                    DifficultyField field;
                    // Unknown keys are rejected, as are HeavyHealthShardGrowth in classic mode and
                    // ChosenBudget in rows limited to a unit.
                    if (!Keys.TryGetValue(property.Name, out field) || (classic && field == DifficultyField.HeavyHealthShardGrowth) ||
                        (unit != null && field == DifficultyField.ChosenBudget))
                        throw Invalid(property.Name);
                    // Fields from BaseAttack onward may be 0, earlier fields must be at least
                    // 1, and all are capped at 300.
                    bool zeroAllowed = field >= DifficultyField.BaseAttack;
                    values.Add(field, Integer(property.Value, property.Name, zeroAllowed ? 0 : 1, 300));
                }
                // Rows that set no value are dropped.
                if (values.Count > 0)
                    yield return new Row { From = from, To = to, Scenario = scenario, Unit = unit, Values = values };
            }
        }

        private static InvalidDataException Invalid(string field) { return new InvalidDataException(DivineText.Get("difficulty.invalidField") + " " + field); }
        /// <summary>
        /// Only a JSON integer token that fits in an int and lies within the bounds is accepted, so
        /// 2.0 or "5" are rejected.
        /// </summary>
        private static int Integer(JToken token, string field, int min, int max)
        {
            int value;
            if (token == null || token.Type != JTokenType.Integer || !int.TryParse(token.ToString(), out value) ||
                value < min || value > max) throw Invalid(field);
            return value;
        }

        /// <summary>
        /// The trimmed string must be non-empty, no longer than the limit and free of control
        /// characters.
        /// </summary>
        private static string ReadString(JToken token, string field, int length)
        {
            string value = token != null && token.Type == JTokenType.String ? ((string)token).Trim() : "";
            if (value.Length == 0 || value.Length > length || value.Any(char.IsControl)) throw Invalid(field);
            return value;
        }

        /// <summary>
        /// Scans backwards so later, more specific rows win. With an overall row setting BaseHealth
        /// to 120 for battles 1–8 and an encounter row for scenario X setting 150, battle 3 in X
        /// gives 150, other scenarios give 120, and a field that no row sets gives null.
        /// </summary>
        internal int? Find(DifficultyField field, int battle, string scenario, string asset, string unit)
        {
            for (int i = rows.Length - 1; i >= 0; i--)
                if (rows[i].Matches(battle, scenario, asset, unit) && rows[i].Values.TryGetValue(field, out int value))
                    return value;
            return null;
        }
        /// <summary>
        /// Returns null for neutral rules; otherwise builds compact JSON with version 1 and the
        /// rules in sorted order, then reads it back into a SimpleJSON node.
        /// </summary>
        internal JSONNode Canonical()
        {
            if (IsNeutral)
                return null;
            return ModeConfigDocument.Read(new JObject(new object[] {
            new JProperty("version", 1),
            new JProperty("rules", new JArray(rows.Select(Describe))),
        }).ToString(Formatting.None));
        }

        /// <summary>
        /// Yields one text per row: a localized battle-range header with any scenario and unit,
        /// followed by localized field labels and percentages in enum order.
        /// </summary>
        internal IEnumerable<string> Preview()
        {
            foreach (Row row in rows)
            {
                string target = (row.Scenario == null ? "" : "  ·  " + row.Scenario) +
                    (row.Unit == null ? "" : "  /  " + row.Unit);
                string interval = DivineText.Get("difficulty.battles") + " " + row.From + "–" + row.To + target;
                yield return interval + "\n" + string.Join("   ·   ", row.Values.OrderBy(pair => pair.Key)
                    .Select(pair => DivineText.Get("difficulty.field." + Key(pair.Key)) + " " + pair.Value + "%"));
            }
        }

        /// <summary>
        /// Writes the battle range, any scenario and unit, and each value under its Key name.
        /// </summary>
        private static JObject Describe(Row row)
        {
            JObject value = new JObject { { "fromBattle", row.From }, { "toBattle", row.To } };
            if (row.Scenario != null) value.Add("scenario", row.Scenario);
            if (row.Unit != null) value.Add("unit", row.Unit);
            foreach (KeyValuePair<DifficultyField, int> pair in row.Values)
                value.Add(Key(pair.Key), pair.Value);
            return value;
        }
    }
}
