/*
 * Builds a fingerprint of the effective mode configuration. Capture merges the mode's config
 * document with every public instance field of the settings object and the effective
 * sub-documents, writes the result in canonical form and hashes it with SHA-256. Canonical sorts
 * object keys, so the same settings give the same text and the same hash whatever order the keys
 * were added in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    internal static class DivineEffectiveConfig
    {
        internal static DivineConfigRecord Capture(ModeSettings mode)
        {
            var root = (JSONClass)(mode.Document == null ? new JSONClass() : ModeConfigDocument.Clone(mode.Document));
            foreach (var field in typeof(ModeSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                var array = field.GetValue(mode) as string[];
                if (array != null)
                {
                    var node = new JSONArray();
                    foreach (var value in array) node.Add(new JSONData(value));
                    root[field.Name] = node;
                }
                else root[field.Name] = new JSONData(Convert.ToString(field.GetValue(mode), System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());
            }
            // enemyBalance holds only the effective enemy document and is removed when there is
            // none.
            if (mode.EffectiveEnemyDocument == null) root.Remove("enemyBalance");
            else root["enemyBalance"] = ModeConfigDocument.Clone(mode.EffectiveEnemyDocument);
            if (mode.EffectiveChosenDocument != null)
                foreach (var key in ChosenSettings.DocumentKeys)
                    root[key] = ModeConfigDocument.Clone(mode.EffectiveChosenDocument[key]);
            if (mode.EffectiveClassicTitanDocument != null)
                root["classicTitanFinale"] = ModeConfigDocument.Clone(mode.EffectiveClassicTitanDocument);
            foreach (bool classic in new[] { false, true })
            {
                // Both difficulty keys are removed first, so a mode with no rules keeps no such
                // key from the base document.
                string key = DifficultyRules.DocumentKey(classic); root.Remove(key);
                var rules = mode.Difficulty.For(classic)?.Canonical(); if (rules != null) root[key] = rules;
            }
            string text = Canonical(root);
            string hash;
            // The 32-byte hash becomes 64 lowercase hex characters once the dashes BitConverter
            // inserts are removed.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
            return new DivineConfigRecord { hash = hash, modVersion = typeof(Plugin).Assembly.GetName().Version.ToString(3), effectiveModeJson = text };
        }
        internal static string Canonical(JSONNode document) { return ModeConfigDocument.Write(Sorted(document), "", 0); }
        private static JSONNode Sorted(JSONNode source)
        {
            if (source is JSONClass obj)
            {
                var root = new JSONClass();
                // Ordinal key order makes the output independent of culture and of insertion
                // order; array items keep their order.
                foreach (var pair in obj.Cast<KeyValuePair<string, JSONNode>>().OrderBy(pair => pair.Key, StringComparer.Ordinal))
                    root[pair.Key] = Sorted(pair.Value);
                return root;
            }
            if (source is JSONArray array)
            {
                var root = new JSONArray();
                foreach (JSONNode item in array.Childs) root.Add(Sorted(item));
                return root;
            }
            return ModeConfigDocument.Clone(source);
        }
    }
}
