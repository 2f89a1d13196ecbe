/*
 * Keeps the stored difficulty codes and the selected entry for classic and region modes, persisted
 * together in one file at path. The constructor parses each stored code, reports and skips any
 * that fail, and resolves both selections by ID among entries of the matching mode. Import and
 * Select call Save before changing memory, so if the save throws, the in-memory state stays as it
 * was. Selection exposes the two selected rule sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using I2.Loc.SimpleJSON;

namespace DivineWar
{
    internal sealed class DifficultyLibrary
    {
        internal sealed class Entry
        {
            internal readonly string Id, Code;
            internal readonly DifficultyRules Rules;
            internal Entry(string id, string code, DifficultyRules rules)
            {
                Id = id; Code = code; Rules = rules;
            }
        }

        private readonly string path;
        private Entry classic, region;
        private readonly List<Entry> entries = new List<Entry>();
        internal DifficultyLibrary(string path, Action<Exception> report)
        {
            this.path = path;
            // A missing file leaves an empty library with no selection in either mode.
            if (!File.Exists(path))
                return;
            JSONClass document = ModeConfigDocument.Read(File.ReadAllText(path));
            if (document["profiles"] is JSONClass profiles)
                foreach (KeyValuePair<string, JSONNode> child in profiles)
                {
                    // Each profile is parsed separately, so one bad code is reported without
                    // losing the others.
                    try
                    {
                        entries.Add(new Entry(child.Key, child.Value.Value,
                            DifficultyRules.Parse(child.Value.Value)));
                    }
                    catch (Exception ex)
                    {
                        report(ex);
                    }
                }
            // Find only matches entries of the requested mode, so a stored ID that is unknown or
            // belongs to the other mode gives no selection.
            classic = Find(true, document["classic"]?.Value);
            region = Find(false, document["region"]?.Value);
        }

        internal Entry Selected(bool isClassic)
        {
            return isClassic ? classic : region;
        }

        internal IEnumerable<Entry> Entries(bool isClassic)
        {
            return entries.Where(entry => entry.Rules.Classic == isClassic);
        }

        internal DifficultySelection Selection
        {
            get { return new DifficultySelection(classic?.Rules, region?.Rules); }
        }
        /// <summary>
        /// Parses the code, rejects it if its mode differs, and returns an existing entry whose
        /// code text is exactly equal. Text that differs even in whitespace creates a new entry
        /// with a fresh GUID-based ID.
        /// </summary>
        internal Entry Import(string code, bool isClassic)
        {
            DifficultyRules rules = DifficultyRules.Parse(code);
            if (rules.Classic != isClassic)
                throw new InvalidDataException(DivineText.Get("difficulty.wrongMode"));
            Entry duplicate = Entries(isClassic).FirstOrDefault(entry => entry.Code == code);
            if (duplicate != null)
                return duplicate;
            Entry entry = new Entry("profile-" + Guid.NewGuid().ToString("N"), code, rules);
            // The file is saved with the new entry appended before the in-memory list gains it.
            Save(entries.Append(entry), classic, region);
            entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// A null entry clears that mode's selection. A non-null entry must belong to this library
        /// and to the given mode; selecting the current entry again does nothing.
        /// </summary>
        internal void Select(bool isClassic, Entry entry)
        {
            if (entry != null && (entry.Rules.Classic != isClassic || !entries.Contains(entry)))
                throw new InvalidDataException(DivineText.Get("difficulty.wrongMode"));
            if (Selected(isClassic) == entry)
                return;
            Save(entries, isClassic ? entry : classic, isClassic ? region : entry);
            if (isClassic)
                classic = entry;
            else
                region = entry;
        }
        private Entry Find(bool isClassic, string id)
        {
            return Entries(isClassic).FirstOrDefault(entry => entry.Id == id);
        }

        /// <summary>
        /// Rewrites the whole document each time, leaving out the classic or region key when its
        /// selection is null.
        /// </summary>
        private void Save(IEnumerable<Entry> profiles, Entry selectedClassic, Entry selectedRegion)
        {
            JSONClass document = new JSONClass(), stored = new JSONClass();
            foreach (Entry entry in profiles)
                stored[entry.Id] = new JSONData(entry.Code);
            document["profiles"] = stored;
            if (selectedClassic != null) document["classic"] = new JSONData(selectedClassic.Id);
            if (selectedRegion != null) document["region"] = new JSONData(selectedRegion.Id);
            ModeConfigDocument.Save(path, document);
        }
    }
}
