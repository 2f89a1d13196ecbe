using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using I2.Loc.SimpleJSON;
using UnityEngine.UI;

namespace DivineWar;

/// <summary>Comment-aware candidate parsing plus an atomic, backed-up writer.</summary>
internal static class ModeConfigDocument
{
    /// <summary>
    /// Strips comments in one pass while tracking strings, escapes and bracket nesting, then hands
    /// the rest to SimpleJSON; unbalanced or unfinished input throws a localized
    /// InvalidDataException.
    /// </summary>
    internal static JSONClass Read(string text)
    {
        StringBuilder stripped = new();
        bool inString = false;
        bool escaped = false;
        bool line = false;
        bool block = false;
        Stack<char> brackets = new();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            char next = i + 1 < text.Length ? text[i + 1] : '\0';
            if (line)
            {
                // A line comment ends at its newline, which is kept; an unclosed line comment at
                // the end of the text is accepted.
                if (c == '\n') { line = false; stripped.Append(c); }
                continue;
            }
            if (block)
            {
                if (c == '*' && next == '/') { block = false; i++; }
                continue;
            }
            // Comment markers inside strings are kept, so the value "a//b" stays intact.
            if (!inString && c == '/' && (next == '/' || next == '*'))
            {
                line = next == '/';
                block = next == '*';
                stripped.Append(' ');
                i++;
                continue;
            }
            if (c == '"' && !escaped) { inString = !inString; }
            if (!inString)
            {
                if (c == '{' || c == '[') { brackets.Push(c); }
                if (c == '}' || c == ']')
                { if (brackets.Count == 0 || brackets.Pop() != (c == '}' ? '{' : '[')) { throw new InvalidDataException(DivineText.Get("settings.mismatchedBrackets")); } }
            }
            stripped.Append(c);
            // Set only by a backslash inside a string that is not itself escaped: after two
            // backslashes the second clears it, so a following quote ends the string.
            escaped = inString && c == '\\' && !escaped;
        }
        if (inString || block || brackets.Count != 0) { throw new InvalidDataException(DivineText.Get("settings.incompleteDocument")); }
        // A leading byte order mark is dropped; a top-level array or scalar is rejected as not an
        // object.
        return JSON.Parse(stripped.ToString().TrimStart('\uFEFF')) as JSONClass
            ?? throw new InvalidDataException(DivineText.Get("settings.notAnObject"));
    }

    /// <summary>
    /// Recursive deep copy; leaves become new JSONData holding only their string value, and null
    /// becomes an empty string.
    /// </summary>
    internal static JSONNode Clone(JSONNode node)
    {
        switch (node)
        {
            case JSONClass source:
            {
                JSONClass result = new();
                foreach (KeyValuePair<string, JSONNode> item in source)
                {
                    result[item.Key] = Clone(item.Value);
                }
                return result;
            }
            case JSONArray array:
            {
                JSONArray result = new();
                foreach (JSONNode child in array.Childs)
                {
                    result.Add(Clone(child));
                }
                return result;
            }
            default:
                return new JSONData(node?.Value ?? "");
        }
    }

    /// <summary>Mode panels expose only settings for their active model.</summary>
    internal static bool Shows(string key, bool classic)
    {
        // Lists the classic-only keys, then the non-classic keys, then the keys shared by both;
        // any key not listed is hidden in both modes.
        switch (key)
        {
            case "classicChosenCosts":
            case "classicChosenRules":
            case "classicChosenStats":
            case "classicTitanFinale":
            case "classicBossStats":
            case "classicBossRelics":
                return classic;
            case "enemyAttackPerTier":
            case "enemyHealthPerTier":
            case "regionChosenStats":
            case "enemyBalance":
            case "maxShardTier":
            case "shardStep":
            case "extraArtifactMerchantFromEntry":
                return !classic;
            case "spellStitchBossBlockedStatuses":
            case "shardsPerFusion":
            case "shardsPerSpellStitch":
            case "enableServiceTesting":
            case "spellStitchCanAffectBosses":
            case "essenceMechanicStatPenalty":
            case "finalBossShardThreshold":
            case "allowChampionRecipients":
            case "essenceDefaultStatRatio":
            case "essenceOneSizeStatRatio":
            case "essenceMinimumStatRatio":
                return true;
            default:
                return false;
        }
    }

    internal static JSONClass ResetVisible(JSONClass draft, JSONClass defaults, bool classic)
    {
        // Works on a copy: the visible keys are removed and then refilled from defaults, so hidden
        // keys keep the draft's values and a visible key missing from defaults disappears.
        JSONClass document = (JSONClass)Clone(draft);
        List<string> keys = [];
        foreach (KeyValuePair<string, JSONNode> item in document)
        {
            if (Shows(item.Key, classic)) { keys.Add(item.Key); }
        }
        foreach (string key in keys)
        {
            document.Remove(key);
        }
        foreach (KeyValuePair<string, JSONNode> item in defaults)
        {
            if (Shows(item.Key, classic)) { document[item.Key] = Clone(item.Value); }
        }
        return document;
    }

    /// <summary>
    /// field carries the enclosing key into array elements, so each entry of
    /// spellStitchBossBlockedStatuses is also written as a string.
    /// </summary>
    internal static string Write(JSONNode node, string field = "", int depth = 0)
    {
        string indent = new(' ', depth * 2);
        string child = indent + "  ";
        List<string> fields = [];
        switch (node)
        {
            case JSONClass document:
                foreach (KeyValuePair<string, JSONNode> item in document)
                {
                    fields.Add(child + new JSONData(item.Key).ToString() + ": " + Write(item.Value, item.Key, depth + 1));
                }
                return fields.Count == 0 ? "{}" : "{\n" + string.Join(",\n", fields) + "\n" + indent + "}";
            case JSONArray array:
                foreach (JSONNode item in array.Childs)
                {
                    fields.Add(child + Write(item, field, depth + 1));
                }
                return fields.Count == 0 ? "[]" : "[\n" + string.Join(",\n", fields) + "\n" + indent + "]";
        }
        // Identifier fields stay strings even when they look like numbers or booleans.
        if (field != "unit" && field != "variant" && field != "scenario"
            && field != "status" && field != "spellStitchBossBlockedStatuses")
        {
            // Leaves are typed by their text: "True" becomes true, "007" becomes 7, "1.50" becomes
            // 1.5 and "1e3" becomes 1000, while NaN and infinity fall through and are quoted.
            if (bool.TryParse(node.Value, out bool boolean))
            {
                return boolean ? "true" : "false";
            }
            if (int.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int integer))
            {
                return integer.ToString(CultureInfo.InvariantCulture);
            }
            if (double.TryParse(node.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
                && !double.IsNaN(real) && !double.IsInfinity(real))
            {
                return real.ToString("R", CultureInfo.InvariantCulture);
            }
        }
        return new JSONData(node.Value).ToString();
    }

    internal static void Save(string path, JSONClass document)
    {
        // The GUID keeps concurrent saves from sharing a temporary file, and putting it beside the
        // target keeps File.Replace and File.Move on one volume.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        try
        {
            File.WriteAllText(temporary, Write(document) + "\n", new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // Replace swaps in the new file and keeps the old one as .panel.bak; if it is
                // refused, the copy fallback keeps the same backup but overwrites the file in
                // place.
                try { File.Replace(temporary, path, path + ".panel.bak"); }
                catch (UnauthorizedAccessException) { CopyWithBackup(temporary, path); }
                catch (IOException) { CopyWithBackup(temporary, path); }
            }
            else { File.Move(temporary, path); }
        }
        finally
        {
            // Removes any temporary file that is left over, as happens after the copy fallback or
            // a failed write.
            if (File.Exists(temporary)) { File.Delete(temporary); }
        }
    }

    private static void CopyWithBackup(string temporary, string path)
    {
        File.Copy(path, path + ".panel.bak", true);
        File.Copy(temporary, path, true);
    }
}

/// <summary>Encapsulates the settings/battle boundary and candidate lifecycle.</summary>
internal sealed class ModeSettingsSession
{
    /// <summary>
    /// Enemy settings chosen during a battle, held until Advance applies them; null when nothing is
    /// waiting.
    /// </summary>
    internal ModeSettings PendingEnemy { get; private set; }

    internal ModeSettings Apply(ModeSettings current, ModeSettings requested, bool inBattle)
    {
        // In battle the request is kept as an independent copy built from a cloned document,
        // together with its difficulty; outside battle any queued request is dropped.
        PendingEnemy = inBattle ? ModeSettings.FromDocument((JSONClass)ModeConfigDocument.Clone(requested.Document)) : null;
        if (PendingEnemy != null) { PendingEnemy.Difficulty = requested.Difficulty; }
        // Titan, Chosen and run-difficulty effects attach when a battle object
        // is constructed. Mutating the live active values would split one
        // encounter's finale, stats and attack pattern across old/new models.
        if (inBattle) { CopyEnemy(current, requested); }
        // In battle the returned settings carry the new non-enemy values at once but keep the
        // current enemy values until Advance.
        return requested;
    }

    internal bool Advance(ModeSettings current, bool inBattle)
    {
        // Does nothing during a battle or when nothing is queued; returns true only when queued
        // enemy settings were copied into current.
        if (inBattle || PendingEnemy == null) { return false; }
        CopyEnemy(PendingEnemy, current);
        PendingEnemy = null;
        return true;
    }

    internal void ApplyDifficulty(ModeSettings current, DifficultySelection selection, bool inBattle)
    {
        if (inBattle)
        {
            // In battle the difficulty joins the queued request, or a snapshot of current if none
            // is queued, so it takes effect at the next Advance.
            PendingEnemy ??= current.Snapshot();
            PendingEnemy.Difficulty = selection;
        }
        else
        {
            // Queued settings are flushed first so their older difficulty cannot overwrite this
            // selection later.
            Advance(current, false);
            current.Difficulty = selection;
        }
    }

    private static void CopyEnemy(ModeSettings source, ModeSettings target)
    {
        // These are the fields the session holds back during a battle; Apply hands every field not
        // listed here to the caller at once.
        target.EnemyBalance = source.EnemyBalance;
        target.Chosen = source.Chosen;
        target.Difficulty = source.Difficulty;
        target.ClassicTitan = source.ClassicTitan;
        target.EffectiveClassicTitanDocument = source.EffectiveClassicTitanDocument;
        target.EffectiveChosenDocument = source.EffectiveChosenDocument;
        target.EffectiveEnemyDocument = source.EffectiveEnemyDocument;
        target.shardStep = source.shardStep;
        target.maxShardTier = source.maxShardTier;
        target.enemyAttackPerTier = source.enemyAttackPerTier;
        target.enemyHealthPerTier = source.enemyHealthPerTier;
    }
}
