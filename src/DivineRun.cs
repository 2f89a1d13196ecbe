/*
 * Stores Divine War run state as marker strings inside a save's list, checks whether a save's
 * classes, characters, cards and upgrades still resolve, and builds the compact challenge codes
 * that fix a run's starting conditions. DivineRunState reads and writes the markers through
 * reflection on SaveManager and SaveData. DivineSeedCode packs conditions into a checksummed
 * binary body, and DivineSeedCatalog maps clans, champion slots and pyres to byte numbers from an
 * embedded list. DivineSeedHistory writes a code into the run's history report when SetupRun
 * starts from the main menu. On each later Save it sets a sticky flag if the game, mod or rules
 * baseline has drifted since then.
 */
using HarmonyLib;
using I2.Loc;
using ShinyShoe;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Every marker lives as a plain string in the save's regionRunDefeatedBosses list, so each
    /// flag or counter is a prefix match or an exact entry in that list. Each method quietly does
    /// nothing, or reports false or zero, when no save or list can be reached.
    /// </summary>
    internal static class DivineRunState
    {
        private const string ClassicMarker = "tch.divinewar.classic.v1";
        private const string ShardsMarker = "tch.divinewar.shards=";
        private const string TempleMarker = "tch.divinewar.temple=";
        private const string ViewedMarker = "tch.divinewar.templeSeen.v1=";
        private const string ViewedMarkerV2 = "tch.divinewar.templeSeen.v2=";
        private const string ServiceMarkerV2 = "tch.divinewar.service.v2=";
        private const string ServiceMarker = "tch.divinewar.service.v3=";
        private const string FinalBossMarker = "tch.divinewar.finalBossWon.v1";

        /// <summary>
        /// Goes through the active save data, so a null SaveManager or no active data gives null
        /// rather than throwing.
        /// </summary>
        private static List<string> Markers(SaveManager save)
        {
            return GetMarkers(ActiveData(save));
        }

        internal static SaveData ActiveData(SaveManager save)
        {
            // ActiveSaveData is read by reflection by name, so a renamed property would fail at
            // the AccessTools lookup.
            return save == null ? null : (SaveData)AccessTools.Property(typeof(SaveManager), "ActiveSaveData").GetValue(save, null);
        }

        internal static List<string> GetMarkers(SaveData save)
        {
            return save == null ? null : (List<string>)AccessTools.Field(typeof(SaveData), "regionRunDefeatedBosses").GetValue(save);
        }

        internal static bool IsClassicData(SaveData save)
        {
            // Only Normal and Ascension runs can count as classic. A classic marker on a Region
            // run is ignored here.
            return save != null
                && (save.GetRunTypeEnum() == RunType.Normal
                    || save.GetRunTypeEnum() == RunType.Ascension)
                && GetMarkers(save)?.Contains(ClassicMarker) == true;
        }

        internal static void MarkClassic(SaveData save)
        {
            var markers = GetMarkers(save);
            if (markers != null && !markers.Contains(ClassicMarker)) markers.Add(ClassicMarker);
        }

        internal static bool IsDivineData(SaveData save)
        {
            // Only Region-run saves that carry a shards or history-metrics marker count as
            // divine.
            if (save == null || save.GetRunTypeEnum() != RunType.RunRegion) return false;
            var markers = GetMarkers(save);
            // A history-metrics marker is accepted as well as a shards marker, so a Region save
            // with either prefix counts as divine.
            return markers != null && markers.Any(static value => value.StartsWith(ShardsMarker, StringComparison.Ordinal)
                || value.StartsWith("tch.divinewar.historyMetrics=", StringComparison.Ordinal));
        }

        internal static int GetShards(SaveData save)
        {
            var markers = GetMarkers(save);
            var marker = markers?.FirstOrDefault(static x => x.StartsWith(ShardsMarker, StringComparison.Ordinal));
            // The first shards entry wins. Text that doesn't parse gives 0 and a negative value is
            // clamped to 0, so the result is never below zero.
            return marker != null && int.TryParse(marker.Substring(ShardsMarker.Length), out var value) ? Math.Max(0, value) : 0;
        }

        internal static int GetShards(SaveManager save)
        {
            // Same parsing as the SaveData overload, reached through the active data of the
            // manager.
            var markers = Markers(save);
            var marker = markers?.FirstOrDefault(static x => x.StartsWith(ShardsMarker, StringComparison.Ordinal));
            return marker != null && int.TryParse(marker.Substring(ShardsMarker.Length), out var value) ? Math.Max(0, value) : 0;
        }

        internal static void AddShards(SaveManager save, int amount)
        {
            var markers = Markers(save);
            // Zero or negative amounts are ignored, so this can only raise the count.
            if (markers == null || amount <= 0) return;
            var current = GetShards(save);
            // Every shards entry is removed before one fresh entry is added, so duplicates
            // collapse into one. With 5 stored and 3 added, the list ends with a single
            // "tch.divinewar.shards=8".
            markers.RemoveAll(static x => x.StartsWith(ShardsMarker, StringComparison.Ordinal));
            // The sum is done in long and capped at int.MaxValue, so a large total stays parseable
            // by int.TryParse in GetShards.
            markers.Add(ShardsMarker + Math.Min(int.MaxValue, (long)current + amount));
        }

        internal static bool TempleVisited(SaveManager save, RewardState.Location location)
        {
            return Markers(save)?.Contains(TempleKey(location)) == true;
        }

        internal static void VisitTemple(SaveManager save, RewardState.Location location)
        {
            var markers = Markers(save);
            var key = TempleKey(location);
            if (markers != null && !markers.Contains(key)) markers.Add(key);
        }

        internal static bool NodeViewed(SaveManager save, RewardState.Location location)
        {
            // Either key form counts: the branch-aware v2 key, or the v1 key made of distance and
            // index only.
            return Markers(save)?.Contains(ViewedKey(location)) == true
                || Markers(save)?.Contains(LegacyViewedKey(location)) == true;
        }

        internal static void MarkNodeViewed(SaveManager save, RewardState.Location location)
        {
            var markers = Markers(save);
            var key = ViewedKey(location);
            // Only the branch-aware key is ever written. The v1 form is only read.
            if (markers != null && !markers.Contains(key)) markers.Add(key);
        }

        internal static bool ServiceClaimed(SaveManager save, RewardState.Location location, string service)
        {
            // A service counts as claimed from the v3 key, the v2 key, or, for "unit-main" only, a
            // temple visit at the same location.
            return Markers(save)?.Contains(ServiceKey(location, service)) == true
                || Markers(save)?.Contains(LegacyServiceKey(location, service)) == true
                || (service == "unit-main" && TempleVisited(save, location));
        }

        internal static void ClaimService(SaveManager save, RewardState.Location location, string service)
        {
            var markers = Markers(save);
            var key = ServiceKey(location, service);
            if (markers != null && !markers.Contains(key)) markers.Add(key);
        }

        /// <summary>
        /// Does nothing unless enableServiceTesting is on in the settings.
        /// </summary>
        internal static void ResetServiceForTesting(SaveManager save, RewardState.Location location, string service)
        {
            if (!Plugin.Settings.enableServiceTesting) return;
            // Removes both service key forms. For "unit-main" it also removes the temple key,
            // since ServiceClaimed would otherwise still report it as claimed.
            Markers(save)?.RemoveAll(x => x == ServiceKey(location, service)
                || x == LegacyServiceKey(location, service)
                || (service == "unit-main" && x == TempleKey(location)));
        }

        internal static bool FinalBossWon(SaveManager save)
        {
            return Markers(save)?.Contains(FinalBossMarker) == true;
        }

        internal static void MarkFinalBossWon(SaveManager save)
        {
            var markers = Markers(save);
            if (markers != null && !markers.Contains(FinalBossMarker)) markers.Add(FinalBossMarker);
        }

        private static string TempleKey(RewardState.Location location)
        {
            // Yields "tch.divinewar.temple=" + distance + "." + index. Branch is not part of this
            // key.
            return TempleMarker + location.Distance + "." + location.Index;
        }

        private static string ViewedKey(RewardState.Location location)
        {
            // Distance 3, branch 1, index 2 gives "tch.divinewar.templeSeen.v2=3.1.2".
            return ViewedMarkerV2 + location.Distance + "." + location.Branch + "." + location.Index;
        }

        private static string LegacyViewedKey(RewardState.Location location)
        {
            return ViewedMarker + location.Distance + "." + location.Index;
        }

        private static string ServiceKey(RewardState.Location location, string service)
        {
            // Distance 3, branch 1, index 2 and service "unit-main" give
            // "tch.divinewar.service.v3=3.1.2.unit-main".
            return ServiceMarker + location.Distance + "." + location.Branch + "." + location.Index + "." + service;
        }

        private static string LegacyServiceKey(RewardState.Location location, string service)
        {
            // Leaves out the branch, so two branches at the same distance and index share this
            // key.
            return ServiceMarkerV2 + location.Distance + "." + location.Index + "." + service;
        }
    }

    /// <summary>
    /// Loads a save file and reports, as one localized message, the first piece of content the
    /// installed game data can no longer resolve.
    /// </summary>
    internal static class DivineSaveDependencies
    {
        /// <summary>
        /// Returns null when the file for that name does not exist. Otherwise the JSON is overlaid
        /// onto a fresh SaveData through Unity's JsonUtility.
        /// </summary>
        internal static SaveData Read(string name)
        {
            var path = SaveManager.GetGameSavePath(name);
            if (!System.IO.File.Exists(path)) return null;
            var result = new SaveData();
            JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(path), result);
            return result;
        }

        internal static bool Started(SaveData data)
        {
            // A save counts as started only when it is set up and has moved past both the main
            // menu and node selection.
            return data?.IsSetUp() == true
                && data.GetGameSequence() != SaveData.GameSequence.MainMenu
                && data.GetGameSequence() != SaveData.GameSequence.NodeSelection;
        }

        /// <summary>
        /// Returns null when the save is unstarted or everything resolves. Otherwise it returns the
        /// message for the first missing item, checking clans, then the pyre character, then cards
        /// and upgrades.
        /// </summary>
        internal static string Check(SaveData data, SaveManager save)
        {
            if (!Started(data)) return null;
            var all = save.GetAllGameData();
            foreach (var id in new[] { data.GetMainClassID(), data.GetSubClassID() })
                if (!string.IsNullOrWhiteSpace(id) && all.FindClassData(id) == null)
                    return DivineText.Format("menu.missingClan", id);
            var pyre = data.GetPyreCharacterId();
            if (!string.IsNullOrWhiteSpace(pyre) && all.FindCharacterData(pyre) == null)
                return DivineText.Format("menu.missingCharacter", pyre);
            // Cards are walked breadth-first from the deck and cached deck, following merged,
            // grafted and boxed card states. The seen set stops cycles and repeats, and
            // upgradesSeen checks each upgrade id once.
            var seen = new HashSet<CardState>();
            var upgradesSeen = new HashSet<string>(StringComparer.Ordinal);
            var pending = new Queue<CardState>();
            foreach (var list in new[] { data.GetDeckState(), data.GetCachedDeckState() })
                if (list != null) foreach (var card in list) pending.Enqueue(card);
            while (pending.Count != 0)
            {
                var card = pending.Dequeue();
                // A null entry can come from the deck lists or from a merged, grafted or boxed id
                // that the save could not resolve.
                if (card == null) return DivineText.Get("menu.missingAttachedCard");
                if (!seen.Add(card)) continue;
                var id = card.GetCardDataID();
                if (string.IsNullOrWhiteSpace(id) || all.FindCardData(id) == null)
                    return DivineText.Format("menu.missingCard", id);
                foreach (var mods in new[] { card.GetCardStateModifiers(), card.GetTemporaryCardStateModifiers() })
                {
                    if (mods == null) continue;
                    foreach (var mergedId in mods.GetMergedCardStateIDs() ?? Array.Empty<int>())
                        pending.Enqueue(data.GetMergedCardState(mergedId));
                    var grafted = Plugin.Field<int>(mods, "graftedEquipmentCardStateId");
                    // A negative grafted id means nothing is grafted, so only zero and above are
                    // followed.
                    if (grafted >= 0) pending.Enqueue(data.GetGraftedCardState(grafted));
                    var boxed = Plugin.Field<List<int>>(mods, "boxedCardStateIds");
                    if (boxed != null) foreach (var boxedId in boxed) pending.Enqueue(data.GetBoxedCardState(boxedId));
                    foreach (var upgrade in mods.GetCardUpgrades())
                    {
                        var upgradeId = upgrade?.GetCardUpgradeDataId();
                        if (string.IsNullOrWhiteSpace(upgradeId) || !upgradesSeen.Add(upgradeId)) continue;
                        // Essence upgrades with this prefix are not looked up directly. They must
                        // decode, and their external ingredient must be restorable against the
                        // current game data.
                        if (upgradeId.StartsWith("tch.divinewar.essence.v4|", StringComparison.Ordinal))
                        {
                            if (!EssenceFusion.TryDecode(upgradeId, out var ingredient))
                                return DivineText.Get("essence.externalInvalid");
                            if (!EssenceFusion.TryRestoreExternal(ingredient, all, out _, out var externalReason))
                                return DivineText.Format("menu.missingExternal",
                                    ingredient.externalSource.ProviderId,
                                    ingredient.externalSource.UpgradeId,
                                    externalReason);
                        }
                        else if (all.FindCardUpgradeData(upgradeId) == null)
                            return DivineText.Format("menu.missingUpgrade", upgradeId);
                    }
                }
            }
            // Reaching here means every queued card and upgrade resolved.
            return null;
        }
    }

    /// <summary>
    /// Two-way maps between byte numbers and clan/champion-slot pairs or pyre ids, filled once from
    /// an embedded text resource.
    /// </summary>
    internal static class DivineSeedCatalog
    {
        internal sealed class Variant
        {
            /// <summary>
            /// Holds the clan id and champion id that one catalog number stands for.
            /// </summary>
            internal Variant(string clan, string champion) { Clan = clan; Champion = champion; }
            internal string Clan { get; }
            internal string Champion { get; }
        }

        private static readonly Dictionary<byte, Variant> Variants = new Dictionary<byte, Variant>();
        /// <summary>
        /// Keyed by clan id and slot number, giving the byte number that TryVariant hands back.
        /// </summary>
        private static readonly Dictionary<(string, int), byte> Slots = new Dictionary<(string, int), byte>();
        private static readonly Dictionary<byte, string> Pyres = new Dictionary<byte, string>();
        private static readonly Dictionary<string, byte> PyreNumbers = new Dictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// Each row is '|'-separated, with field 0 naming the kind and field 1 the number. Clan
        /// rows carry clan, slot and champion in fields 2 to 4; pyre rows carry the pyre id in
        /// field 2. Blank lines and lines starting with '#' are skipped.
        /// </summary>
        static DivineSeedCatalog()
        {
            using (var stream = typeof(DivineSeedCatalog).Assembly.GetManifestResourceStream("DivineWar.dw2-official-ids.txt"))
            using (var reader = new System.IO.StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0 || line[0] == '#') continue;
                    var fields = line.Split('|');
                    // Numbers outside 0 to 255, a duplicate key from Dictionary.Add, or an unknown
                    // row kind throw inside the static constructor. The type then fails to
                    // initialize at all.
                    var number = byte.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture);
                    if (fields[0] == "clan")
                    {
                        Variants.Add(number, new Variant(fields[2], fields[4]));
                        Slots.Add((fields[2], int.Parse(fields[3], System.Globalization.CultureInfo.InvariantCulture)), number);
                    }
                    else if (fields[0] == "pyre")
                    {
                        Pyres.Add(number, fields[2]);
                        PyreNumbers.Add(fields[2], number);
                    }
                    else throw new System.IO.InvalidDataException("Unexpected DW2 catalog row.");
                }
            }
        }

        internal static bool HasRecordedSlots(string build)
        {
            // True only for this one exact build identifier, compared ordinally. Any other value,
            // including an empty one, gives false.
            return build == "17948#51a921d3af0927dc11cf6b8716c301b27f86ce2c";
        }

        internal static bool TryVariant(string clan, int slot, out byte number)
        {
            return Slots.TryGetValue((clan, slot), out number);
        }

        internal static Variant GetVariant(byte number)
        {
            // Unknown numbers give null rather than throwing.
            return Variants.TryGetValue(number, out var value) ? value : null;
        }

        internal static bool TryPyre(string id, out byte number)
        {
            return PyreNumbers.TryGetValue(id, out number);
        }

        internal static string GetPyre(byte number)
        {
            return Pyres.TryGetValue(number, out var value) ? value : null;
        }
    }

    /// <summary>
    /// Versioned starting conditions for challenge codes.  It captures only
    /// inputs the game consumes when building a run; no save, progress, or
    /// RunHistory aggregate is represented here.
    /// </summary>
    internal sealed class DivineSeedCode
    {
        /// <summary>
        /// Applies both to the finished code from Encode and to the text Decode accepts.
        /// </summary>
        internal const int MaxLength = 8192;
        private const string Prefix = "DW1.";
        /// <summary>
        /// Only the first 12 bytes of the SHA-256 of the body are appended and checked.
        /// </summary>
        private const int CheckBytes = 12;
        /// <summary>
        /// No byte-order mark, and invalid UTF-8 throws instead of being replaced silently.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        internal bool Classic;
        internal int Seed, Level, MainChampion, AllyChampion;
        internal string Main, Ally, Pyre, MainRandom, AllyRandom;
        internal bool RandomPyre, TrueFinalBossUnlocked;
        internal string[] Mutators = Array.Empty<string>();
        internal int[] Dlcs = Array.Empty<int>();
        internal (string id, int level)[] ClassLevels = Array.Empty<(string, int)>();
        internal string GameVersion, ModVersion, Rules;
        internal bool RulesChanged;

        /// <summary>
        /// The write order here must match the read order in Decode exactly, since the format
        /// carries no field tags.
        /// </summary>
        internal string Encode()
        {
            Validate();
            using (var body = new System.IO.MemoryStream())
            {
            // The writer leaves the stream open, so body can still be read and extended after
            // Flush.
            using (var output = new System.IO.BinaryWriter(body, Utf8, true))
            {
            output.Write(Classic);
            output.Write(Seed);
            output.Write(Level);
            output.Write(MainChampion);
            output.Write(AllyChampion);
            output.Write(RandomPyre);
            output.Write(TrueFinalBossUnlocked);
            output.Write(RulesChanged);
            foreach (var text in new[] { Main, Ally, Pyre, MainRandom, AllyRandom, GameVersion, ModVersion, Rules })
                WriteText(output, text);
            // Counts are single bytes. Validate caps them at 32 and 64 first, so the casts cannot
            // wrap.
            output.Write((byte)Mutators.Length);
            foreach (var mutator in Mutators) WriteText(output, mutator);
            output.Write((byte)Dlcs.Length);
            foreach (var id in Dlcs) output.Write(id);
            output.Write((byte)ClassLevels.Length);
            foreach (var row in ClassLevels) { WriteText(output, row.Item1); output.Write(row.Item2); }
            output.Flush();
            var bytes = body.ToArray();
            using (var sha = System.Security.Cryptography.SHA256.Create())
                body.Write(sha.ComputeHash(bytes), 0, CheckBytes);
            // URL-safe Base64 with padding removed. A 43-byte body plus check gives 60 Base64
            // characters, 58 after trimming "==", and 62 with the prefix.
            var value = Prefix + Convert.ToBase64String(body.ToArray())
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            if (value.Length > MaxLength) throw new System.IO.InvalidDataException(DivineText.Get("seed.tooLong"));
            return value;
            }
            }
        }

        internal static DivineSeedCode Decode(string text)
        {
            text = text?.Trim();
            // Text without the "DW" lead is reported as invalid. Text with "DW" but not "DW1." is
            // reported as an unsupported format.
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength || !text.StartsWith("DW", StringComparison.Ordinal))
                throw new System.IO.InvalidDataException(DivineText.Get("seed.invalid"));
            if (!text.StartsWith(Prefix, StringComparison.Ordinal))
                throw new System.IO.InvalidDataException(DivineText.Get("seed.unsupportedFormat"));
            var base64 = text.Substring(Prefix.Length).Replace('-', '+').Replace('_', '/');
            // Restores the padding removed by Encode: 58 characters round up to 60, so two '=' are
            // added. Characters outside Base64 still make FromBase64String throw FormatException.
            var raw = Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '='));
            var bodyLength = raw.Length - CheckBytes;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                if (bodyLength <= 0 || !sha.ComputeHash(raw, 0, bodyLength).Take(CheckBytes).SequenceEqual(raw.Skip(bodyLength)))
                    throw new System.IO.InvalidDataException(DivineText.Get("seed.checksum"));
            // The reader sees only the body, so a short body ends in EndOfStreamException.
            using (var body = new System.IO.MemoryStream(raw, 0, bodyLength))
            using (var input = new System.IO.BinaryReader(body, Utf8))
            {
                var result = new DivineSeedCode
                {
                    Classic = input.ReadBoolean(), Seed = input.ReadInt32(), Level = input.ReadInt32(),
                    MainChampion = input.ReadInt32(), AllyChampion = input.ReadInt32(), RandomPyre = input.ReadBoolean(),
                    TrueFinalBossUnlocked = input.ReadBoolean(), RulesChanged = input.ReadBoolean(),
                    Main = ReadText(input), Ally = ReadText(input), Pyre = ReadText(input),
                    MainRandom = ReadText(input), AllyRandom = ReadText(input),
                    GameVersion = ReadText(input), ModVersion = ReadText(input), Rules = ReadText(input)
                };
                result.Mutators = ReadList(input, ReadText);
                result.Dlcs = ReadList(input, r => r.ReadInt32());
                result.ClassLevels = ReadList(input, r => (ReadText(r), r.ReadInt32()));
                // Leftover bytes after the last list are rejected rather than ignored.
                if (body.Position != body.Length) throw new System.IO.InvalidDataException(DivineText.Get("seed.unknownData"));
                // Decoded codes pass the same checks as encoded ones, so an out-of-range level or
                // duplicate mutator from a code is rejected.
                result.Validate();
                return result;
            }
        }

        /// <summary>
        /// Yields one localized message for each field that is missing or differs from the given
        /// values, plus one more when RulesChanged is set. An empty sequence means a full match.
        /// </summary>
        internal IEnumerable<string> Differences(string game, string mod, string rules)
        {
            if (string.IsNullOrEmpty(GameVersion)) yield return DivineText.Get("seed.missingGameVersion");
            else if (GameVersion != game) yield return DivineText.Get("seed.gameMismatch");
            if (string.IsNullOrEmpty(ModVersion)) yield return DivineText.Get("seed.missingModVersion");
            else if (ModVersion != mod) yield return DivineText.Get("seed.modMismatch");
            if (string.IsNullOrEmpty(Rules)) yield return DivineText.Get("seed.missingRules");
            else if (Rules != rules) yield return DivineText.Get("seed.rulesMismatch");
            if (RulesChanged) yield return DivineText.Get("seed.changedRules");
        }

        private void Validate()
        {
            // Main, Ally and Pyre must be non-blank, Main and Ally must differ, champions must be
            // non-negative and the level must be 0 to 100. Mutators must be non-blank and unique,
            // and class-level ids non-blank and unique with levels from -1 to 100. Every failure
            // gives the same message.
            if (string.IsNullOrWhiteSpace(Main) || string.IsNullOrWhiteSpace(Ally) || string.IsNullOrWhiteSpace(Pyre)
                || Main == Ally || MainChampion < 0 || AllyChampion < 0 || Level < 0 || Level > 100
                || Mutators.Length > 32 || Dlcs.Length > 32 || ClassLevels.Length > 64
                || Mutators.Any(string.IsNullOrWhiteSpace) || Mutators.Distinct(StringComparer.Ordinal).Count() != Mutators.Length
                || ClassLevels.Any(row => string.IsNullOrWhiteSpace(row.Item1) || row.Item2 < -1 || row.Item2 > 100)
                || ClassLevels.Select(row => row.Item1).Distinct(StringComparer.Ordinal).Count() != ClassLevels.Length)
                throw new System.IO.InvalidDataException(DivineText.Get("seed.missingConditions"));
        }

        private static void WriteText(System.IO.BinaryWriter writer, string value)
        {
            // Null is written as empty, so it reads back as an empty string rather than null.
            var bytes = Utf8.GetBytes(value ?? string.Empty);
            if (bytes.Length > 256) throw new System.IO.InvalidDataException(DivineText.Get("seed.fieldTooLong"));
            // The length is a ushort, but more than 256 bytes is rejected on both write and read.
            writer.Write((ushort)bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadText(System.IO.BinaryReader reader)
        {
            var length = reader.ReadUInt16();
            if (length > 256) throw new System.IO.InvalidDataException(DivineText.Get("seed.fieldTooLong"));
            var bytes = reader.ReadBytes(length);
            if (bytes.Length != length) throw new System.IO.EndOfStreamException();
            return Utf8.GetString(bytes);
        }

        private static T[] ReadList<T>(System.IO.BinaryReader reader, Func<System.IO.BinaryReader, T> read)
        {
            // The leading byte sets the element count, so a list holds at most 255 entries before
            // Validate is applied.
            var result = new T[reader.ReadByte()];
            for (var i = 0; i < result.Length; i++) result[i] = read(reader);
            return result;
        }
    }

    internal static class DivineSeedHistory
    {
        internal static string ModVersion
        {
            get
            {
                // Major.minor.build of the plugin assembly, for example "1.4.2".
                return typeof(Plugin).Assembly.GetName().Version.ToString(3);
            }
        }

        internal static string GameVersion
        {
            get
            {
                return BuildId(AppManager.BuildVersion);
            }
        }

        private static string BuildId(BuildVersion build)
        {
            // An absent build, an empty number or "-1" gives an empty id. Otherwise the id is the
            // number and commit hash joined by '#'.
            return build == null || string.IsNullOrEmpty(build.number) || build.number == "-1"
                ? ""
                : build.number + "#" + build.commitHash;
        }

        internal static bool CanExport(RunAggregateData run)
        {
            return run != null && (DivineHistory.IsClassic(run) || DivineHistory.IsMarkedRegion(run));
        }

        /// <summary>
        /// A stored DW1 code is preferred, and the report's own rules-changed flag is merged in.
        /// Otherwise the code is rebuilt from the run's starting conditions.
        /// </summary>
        internal static DivineSeedCode FromHistory(RunAggregateData run)
        {
            var report = DivineHistoryStorage.Get(run);
            if (report?.seedCode?.StartsWith("DW1.", StringComparison.Ordinal) == true)
            {
                var restored = DivineSeedCode.Decode(report.seedCode);
                restored.RulesChanged = restored.RulesChanged || report.seedRulesChanged;
                return restored;
            }
            var conditions = run.GetStartingConditionsCopy();
            if (conditions.IsFtueRun)
                throw new System.IO.InvalidDataException(DivineText.Get("seed.tutorial"));
            var classic = DivineHistory.IsClassic(run);
            var result = DivineSeedLaunch.FromConditions(conditions, classic, BuildId(run.GetBuildVersion()));
            // Only classic runs keep mutators in a rebuilt code.
            if (!classic) result.Mutators = Array.Empty<string>();
            var modVersions = report?.configurations.Select(config => config.modVersion).Where(value => !string.IsNullOrEmpty(value)).Distinct().ToArray();
            // The mod version is set only when exactly one distinct non-empty version appears
            // across the recorded configurations.
            if (modVersions?.Length == 1) result.ModVersion = modVersions[0];
            // More than one mod version, or more than one distinct configuration hash, marks the
            // rules as changed.
            result.RulesChanged = modVersions != null && modVersions.Length > 1
                || (report != null && report.configurations.Select(config => config.hash).Distinct().Count() > 1);
            return result;
        }

        /// <summary>
        /// The game, mod and rules are joined with '|'. Observe later splits the rules back out
        /// after the last '|'.
        /// </summary>
        private static string Baseline(string game, string mod, string rules)
        {
            return game + "|" + mod + "|" + rules;
        }

        /// <summary>
        /// Compares the report's stored baseline with one built from the current game version, mod
        /// version and rules fingerprint. On any difference it writes the report back with
        /// seedRulesChanged set.
        /// </summary>
        internal static void Observe(SaveManager save)
        {
            var mode = SaveSlot.ModeFor(save);
            if (mode == DivineRunMode.Native || save == null || save.PreviewMode
                || save.InTestScenario)
                return;
            var data = DivineRunState.ActiveData(save);
            var report = DivineHistoryStorage.Read(data, false);
            // Once seedRulesChanged is set it is never cleared here, so later saves skip the
            // comparison.
            if (report == null || report.seedRulesChanged || string.IsNullOrEmpty(report.seedBaseline) || report.seedBaseline == "null")
                return;
            // Everything after the last '|' is taken as the stored rules text and handed to the
            // fingerprint.
            var rules = report.seedBaseline.Substring(report.seedBaseline.LastIndexOf('|') + 1);
            var current = Baseline(GameVersion, ModVersion, DivineSeedRules.Fingerprint(mode == DivineRunMode.DivineClassic, rules));
            if (report.seedBaseline == current) return;
            report.seedRulesChanged = true;
            DivineHistoryStorage.Write(data, report);
        }

        [HarmonyPatch(typeof(SaveManager), "SetupRun")]
        private static class CaptureSeedAtDeparture
        {
            /// <summary>
            /// Runs before SetupRun and only when the save is still at the main menu. Test,
            /// tutorial, endless, preview and Native-mode runs are skipped.
            /// </summary>
            private static void Prefix(SaveManager __instance)
            {
                DivineHistoryStorage.Safely(delegate
                {
                    var mode = SaveSlot.ModeFor(__instance);
                    if (mode == DivineRunMode.Native || __instance.InTestScenario || __instance.IsFtueRun || __instance.IsEndlessRun || __instance.PreviewMode
                        || __instance.GetGameSequence() != SaveData.GameSequence.MainMenu)
                        return;
                    var data = DivineRunState.ActiveData(__instance);
                    var report = DivineHistoryStorage.Read(data, true);
                    // A report that already holds a DW1 code is left alone, so the first captured
                    // code is kept.
                    if (report == null || report.seedCode?.StartsWith("DW1.", StringComparison.Ordinal) == true) return;
                    var seed = DivineSeedLaunch.FromConditions(data.GetStartingConditionsCopy(), mode == DivineRunMode.DivineClassic, GameVersion);
                    seed.ModVersion = ModVersion;
                    // The code and its baseline come from the same values, so Observe matches on
                    // the first save unless the environment has changed.
                    seed.Rules = DivineSeedRules.Fingerprint(seed.Classic, null);
                    report.seedCode = seed.Encode();
                    report.seedBaseline = Baseline(seed.GameVersion, seed.ModVersion, seed.Rules);
                    DivineHistoryStorage.Write(data, report);
                });
            }
        }

        [HarmonyPatch(typeof(SaveManager), "Save")]
        private static class ObserveSeedSave
        {
            private static void Prefix(SaveManager __instance)
            {
                // Runs before each Save, so drift is recorded the first time the current save is
                // written.
                DivineHistoryStorage.Safely(() => Observe(__instance));
            }
        }
    }
}
