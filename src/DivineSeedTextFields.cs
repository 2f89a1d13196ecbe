/*
 * Strips display text fields in place from seed catalog and mode JSON documents. RemoveCatalogText
 * picks the array and field names by file name and leaves any other file unchanged. RemoveModeText
 * treats each child of classicChosenAddedTriggers as an array of rows. Nodes that are not arrays
 * and rows that are not objects are skipped.
 */
namespace DivineWar;
using System.Collections.Generic;
using I2.Loc.SimpleJSON;

static class DivineSeedTextFields {
    internal static void RemoveCatalogText(string file, JSONClass document) {
        if (file == "divine-artifacts.json") {
            RemoveRows(document["entries"], "name", "description", "descriptionOverride", "notes");
        } else if (file == "upgrade-stones.json") {
            RemoveRows(document["stones"], "title", "nativeDescription");
        } else if (file is "essences.generated.jsonc" or "essences.reviewed.jsonc" or "essences.overrides.json") {
            RemoveRows(document["entries"], "nameZh", "mechanicText", "cardText", "abilityName", "abilityText",
                "notes");
        }
    }

    internal static void RemoveModeText(JSONClass document) {
        // A missing entry, or one that is not an object, leaves the document unchanged.
        if (document["classicChosenAddedTriggers"] is not JSONClass triggers) return;
        foreach (var row in triggers.Childs) RemoveRows(row, "zh", "en");
    }

    static void RemoveRows(JSONNode node, params string[] fields) {
        if (node is not JSONArray rows) return;
        foreach (var row in rows.Childs) {
            if (row is not JSONClass value) continue;
            foreach (var field in fields) value.Remove(field);
        }
    }
}
