/*
 * Reads and writes divine artifact definitions using the SimpleJSON parser bundled under I2.Loc.
 * ReadTable expects a root object with a schema string and an entries array, and reads each entry
 * and its patches field by field. A wrong shape or an unparsable number throws
 * InvalidDataException. WriteDefinition builds JSON text by hand with the same field names
 * ReadEntry reads, writing null strings as a bare null.
 */
namespace DivineWar;

using System;
using System.Globalization;
using System.IO;
using System.Linq;
using I2.Loc.SimpleJSON;

static class DivineArtifactJson {
    internal static DivineArtifactTable ReadTable(string json) {
        JSONNode root = JSON.Parse(json)!;
        JSONNode rootObject = Object(root);
        var table = new DivineArtifactTable { schema = Text(rootObject, "schema") };
        foreach (JSONNode node in Array(rootObject, "entries").Childs) table.entries.Add(ReadEntry(node));
        return table;
    }
    internal static DivineArtifactDefinition ReadDefinition(string json) => ReadEntry(JSON.Parse(json)!);
    static JSONNode Object(JSONNode source) => source?.AsObject != null ? source
        : throw new InvalidDataException("Expected a divine artifact JSON object.");
    static JSONArray Array(JSONNode source, string field) => source[field] is JSONArray array
        ? array : throw new InvalidDataException("Expected divine artifact array: " + field);
    /// <summary>
    /// Required text fields are not checked for presence here; whatever Value yields for the key is
    /// taken as is.
    /// </summary>
    static string Text(JSONNode source, string field) => source[field].Value;
    /// <summary>
    /// A non-leaf node, or a leaf whose text is null, reads as null. A string value equal to null
    /// therefore also reads as null.
    /// </summary>
    static string OptionalText(JSONNode source, string field) => source[field] is JSONData data
        ? data.Value == "null" ? null : data.Value : null;
    static int Number(JSONNode source, string field, int? fallback = null) {
        string text = Text(source, field);
        // Only fields given a fallback accept empty text. For example, a blank weight becomes 1,
        // while a blank patch effect throws.
        if (string.IsNullOrEmpty(text) && fallback.HasValue) return fallback.Value;
        // Invariant culture keeps parsing the same regardless of the player's locale.
        if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return value;
        throw new InvalidDataException("Invalid divine artifact integer: " + field);
    }
    static DivineArtifactDefinition ReadEntry(JSONNode source) {
        Object(source);
        // enabled must parse as a boolean; a missing or other value throws instead of defaulting.
        if (!bool.TryParse(Text(source, "enabled"), out bool enabled))
            throw new InvalidDataException("Invalid divine artifact enabled flag.");
        var entry = new DivineArtifactDefinition {
            id = Text(source, "id"), sourceId = Text(source, "sourceId"), sourceAsset = Text(source, "sourceAsset"),
            clanId = Text(source, "clanId"), name = Text(source, "name"), description = Text(source, "description"),
            descriptionOverride = OptionalText(source, "descriptionOverride"), origin = OptionalText(source, "origin"),
            notes = OptionalText(source, "notes"), port = OptionalText(source, "port"), enabled = enabled,
            weight = Number(source, "weight", 1),
            effectClasses = Array(source, "effectClasses").Childs.Select(x => x.Value).ToList()
        };
        foreach (JSONNode node in Array(source, "patches").Childs) {
            Object(node);
            entry.patches.Add(new() { effect = Number(node, "effect"), field = Text(node, "field"),
                expected = Number(node, "expected"), value = Number(node, "value"),
                statusId = OptionalText(node, "statusId") });
        }
        return entry;
    }
    /// <summary>
    /// Non-null strings go through JSONData.ToString so they are quoted and escaped; null becomes
    /// the literal null, which OptionalText reads back as null.
    /// </summary>
    static string Quote(string value) => value == null ? "null" : new JSONData(value).ToString();
    static string N(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Field order and names match ReadEntry. Numbers use invariant formatting, and enabled is
    /// written as a bare true or false so bool.TryParse accepts it.
    /// </summary>
    internal static string WriteDefinition(DivineArtifactDefinition e) => "{" + string.Join(",", new[]{
        "\"id\":" + Quote(e.id),"\"sourceId\":" + Quote(e.sourceId),"\"sourceAsset\":" + Quote(e.sourceAsset),
        "\"clanId\":" + Quote(e.clanId),"\"name\":" + Quote(e.name),"\"description\":" + Quote(e.description),
        "\"descriptionOverride\":" + Quote(e.descriptionOverride),"\"origin\":" + Quote(e.origin),
        "\"notes\":" + Quote(e.notes),"\"port\":" + Quote(e.port),"\"enabled\":" + (e.enabled ? "true" : "false"),
        "\"weight\":" + N(e.weight),
        "\"effectClasses\":[" + string.Join(",", e.effectClasses.Select(Quote)) + "]",
        "\"patches\":[" + string.Join(",", e.patches.Select(p => "{\"effect\":" + N(p.effect) +
            ",\"field\":" + Quote(p.field) + ",\"expected\":" + N(p.expected) + ",\"value\":" + N(p.value) +
            ",\"statusId\":" + Quote(p.statusId) + "}")) + "]"}) + "}";
}
