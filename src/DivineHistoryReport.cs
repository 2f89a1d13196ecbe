/*
 * Keeps a per-run record of Divine battles, configurations and shards, and adds a shard-based
 * bonus to the run score. The live record is stored as a marker row inside the save, written by a
 * small reflection-based JSON writer and read back through SimpleJSON. DivineHistoryStorage caches
 * the parsed report per save so an unchanged row is not parsed again. When run aggregate data is
 * reset, Capture freezes the record with the final shards and bonus. Writing that run into run
 * history appends the frozen JSON to the entry as an extra string field, and reading the entry
 * back restores it for the run summary screen.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DivineWar {
	/// <summary>
	/// Handles strings, bools, ints, longs, lists and Divine-prefixed classes of this namespace;
	/// any other object type reaching Fields throws InvalidDataException.
	/// </summary>
	internal static class DivineHistoryJson {
		static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
		static string Quote(string text) {
			var builder = new System.Text.StringBuilder(text.Length + 2).Append('"');
			foreach (var c in text) {
				switch (c) {
					case '"': builder.Append("\\\""); break;
					case '\\': builder.Append("\\\\"); break;
					case '\n': builder.Append("\\n"); break;
					case '\r': builder.Append("\\r"); break;
					case '\t': builder.Append("\\t"); break;
					case '\b': builder.Append("\\b"); break;
					case '\f': builder.Append("\\f"); break;
					default:
						if (c < 32) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
						else builder.Append(c);
						break;
				}
			}
			return builder.Append('"').ToString();
		}

		/// <summary>
		/// Lets JsonUtility pull only the divineWarHistory string out of a run-history entry and
		/// ignore its other fields.
		/// </summary>
		[Serializable]
		sealed class Envelope { public string divineWarHistory; }
		/// <summary>
		/// Recursive: a list becomes an array of its written elements, and any other object becomes
		/// all its public fields in reflection order. A null list is written as null, and Parse
		/// turns it back into an empty list.
		/// </summary>
		internal static string Write(object value) {
			if (value == null) return "null";
			if (value is string) return Quote((string)value);
			if (value is bool) return ((bool)value) ? "true" : "false";
			if (value is int || value is long) return Convert.ToString(value, CultureInfo.InvariantCulture);
			if (value is IList) return "[" + string.Join(",", ((IList)value).Cast<object>().Select(Write)) + "]";
			return "{" + string.Join(",", Fields(value.GetType()).Select(field => Write(field.Name) + ":" + Write(field.GetValue(value)))) + "}";
		}

		/// <summary>
		/// A root that is not a JSON object throws, but a schemaVersion other than 1 returns null,
		/// so unknown versions are ignored rather than failing.
		/// </summary>
		internal static DivineHistoryReport Read(string json) {
			var root = I2.Loc.SimpleJSON.JSON.Parse(json) as I2.Loc.SimpleJSON.JSONClass ?? throw new InvalidDataException("Expected Divine history object.");
			if (!((root["schemaVersion"] as I2.Loc.SimpleJSON.JSONData)?.Value == "1")) return null;
			return (DivineHistoryReport)Read(root, typeof(DivineHistoryReport));
		}

		static FieldInfo[] Fields(Type type) {
			if (type.Namespace != typeof(DivineHistoryReport).Namespace || !type.Name.StartsWith("Divine", StringComparison.Ordinal)) {
				throw new InvalidDataException("Unsupported history DTO: " + type.Name);
			}
			return FieldCache.GetOrAdd(type, key => key.GetFields(BindingFlags.Instance | BindingFlags.Public));
		}

		/// <summary>
		/// A bool, int or long whose text fails to parse falls through to the object check and
		/// throws there, because a plain value node is not a JSONClass.
		/// </summary>
		static object Read(I2.Loc.SimpleJSON.JSONNode node, Type type) {
			if (type == typeof(string)) return node is I2.Loc.SimpleJSON.JSONData && node.Value == "null" ? null : node.Value;
			if (type == typeof(bool) && bool.TryParse(node.Value, out bool parsedBool)) return parsedBool;
			if (type == typeof(int) && int.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedInt)) return parsedInt;
			if (type == typeof(long) && long.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedLong)) return parsedLong;
			if (typeof(System.Collections.IList).IsAssignableFrom(type)) {
				if (!(node is I2.Loc.SimpleJSON.JSONArray array)) throw new InvalidDataException("Expected history list.");
				var list = (System.Collections.IList)Activator.CreateInstance(type);
				// The element type comes from the list's first generic argument, so only generic
				// lists can be read.
				foreach (var child in array.Childs) list.Add(Read(child, type.GetGenericArguments()[0]));
				return list;
			}
			if (!(node is I2.Loc.SimpleJSON.JSONClass cls)) throw new InvalidDataException("Invalid history value for " + type.Name);
			var result = Activator.CreateInstance(type);
			// Fields absent from the JSON keep their initializer defaults; a report without
			// scoringRule still reads as mt1.crystals.v1.
			foreach (var field in Fields(type)) {
				if (cls[field.Name] != null) field.SetValue(result, Read(cls[field.Name], field.FieldType));
			}
			return result;
		}

		internal static string Extension(string nativeJson) {
			return JsonUtility.FromJson<Envelope>(nativeJson)?.divineWarHistory;
		}
	}

	[Serializable]
	internal sealed class DivineHistoryReport {
		public int schemaVersion = 1;
		public string runId;
		public string scoringRule = "mt1.crystals.v1";
		/// <summary>
		/// Set only by Capture, marking that finalShards and shardScore hold end-of-run values.
		/// </summary>
		public bool finalShardsKnown;
		public int finalShards;
		public int shardScore;
		public string seedCode;
		public string seedBaseline;
		public bool seedRulesChanged;
		public List<DivineBattleRecord> battles = new List<DivineBattleRecord>();
		public List<DivineConfigRecord> configurations = new List<DivineConfigRecord>();
	}
	[Serializable]
	internal sealed class DivineBattleRecord {
		public int ordinal, loopIndex, mapDistance, entranceShards;
		public string scenarioId, scenario, configHash, modVersion;
		public bool completed, won;
		public int turns, totalTurns, enemiesSpawned, eliteEnemiesSpawned;
		public long pyreDamage, pyreHealing;
		public List<int> spawnedIds = new List<int>();
		public List<DivineEnemyCount> enemies = new List<DivineEnemyCount>();
		public List<DivineBossBonus> bosses = new List<DivineBossBonus>();
	}
	[Serializable] sealed class DivineEnemyCount { public string unit; public bool elite; public int count; }
	[Serializable] sealed class DivineBossBonus { public int characterId; public string unit; public int attack, health; public List<DivineStatusBonus> statuses = new List<DivineStatusBonus>(); }
	[Serializable] sealed class DivineStatusBonus { public string status; public int stacks; }
	[Serializable] sealed class DivineConfigRecord { public string hash, modVersion; public string effectiveModeJson; }

	static class DivineShardScore {
		/// <summary>
		/// Per-shard multiplier indexed by battles won; counts above eight use the last entry,
		/// negative counts the first.
		/// </summary>
		static readonly int[] Rates = { 0, 1, 3, 6, 9, 14, 20, 28, 40 };
		public static int Rate(int battlesWon) {
			return Rates[Math.Max(0, Math.Min(Rates.Length - 1, battlesWon))];
		}
		/// <summary>
		/// Negative shards count as zero and the result is capped at 25000. For example, 300 shards
		/// after 5 wins gives 300 × 14 = 4200, while 2000 shards after 8 wins gives 80000, which is
		/// capped to 25000.
		/// </summary>
		public static int Bonus(int shards, int battlesWon) {
			return (int)Math.Min(25000L, (long)Math.Max(0, shards) * Rate(battlesWon));
		}
		/// <summary>
		/// The sum is taken as a long, so a score near int.MaxValue saturates instead of wrapping.
		/// </summary>
		public static int Add(int score, int shards, int battlesWon) {
			return (int)Math.Min(int.MaxValue, (long)score + Bonus(shards, battlesWon));
		}
	}

	static class DivineHistoryStorage {
		public const string Marker = "tch.divinewar.historyMetrics=";
		/// <summary>
		/// Frozen reports keyed weakly by run object, so entries go away with the run. Running
		/// remembers, per save, which list and row string were last parsed.
		/// </summary>
		static readonly ConditionalWeakTable<RunAggregateData, Cached> History = new ConditionalWeakTable<RunAggregateData, Cached>();
		static readonly ConditionalWeakTable<SaveData, Live> Running = new ConditionalWeakTable<SaveData, Live>();
		sealed class Cached { public string Json; public DivineHistoryReport Report; }
		sealed class Live { public List<string> Markers; public string Row; public DivineHistoryReport Report; }
		public static void Safely(Action action) {
			try { action(); }
			catch (Exception ex) { Plugin.Error(ex); }
		}
		/// <summary>
		/// Malformed JSON throws from DivineHistoryJson.Read, so callers either catch it or run
		/// inside Safely. Null lists are replaced with empty ones so later code can iterate them.
		/// </summary>
		public static DivineHistoryReport Parse(string json) {
			if (string.IsNullOrEmpty(json)) return null;
			var report = DivineHistoryJson.Read(json);
			if (report == null || report.schemaVersion != 1) return null;
			report.battles = report.battles ?? new List<DivineBattleRecord>();
			report.configurations = report.configurations ?? new List<DivineConfigRecord>();
			return report;
		}
		/// <summary>
		/// Uses the cache only when the same list object still holds the very same row string
		/// object, so any rewrite of the row forces a fresh parse. With create set and no row, a
		/// new report keyed by the save's ID is returned but not stored until Write.
		/// </summary>
		public static DivineHistoryReport Read(SaveData save, bool create = false) {
			var markers = DivineRunState.GetMarkers(save);
			if (markers == null) return null;
			var raw = markers.Find(value => value.StartsWith(Marker, StringComparison.Ordinal));
			if (raw != null) {
				if (Running.TryGetValue(save, out var live) && ReferenceEquals(live.Markers, markers) && ReferenceEquals(live.Row, raw)) return live.Report;
				var report = Parse(raw.Substring(Marker.Length));
				Cache(save, markers, raw, report);
				return report;
			}
			return create ? new DivineHistoryReport { runId = save.GetID() } : null;
		}
		static void Cache(SaveData save, List<string> markers, string row, DivineHistoryReport report) {
			var live = Running.GetValue(save, _ => new Live());
			live.Markers = markers; live.Row = row; live.Report = report;
		}
		/// <summary>
		/// Replaces the first marker row in place or appends one, then caches the report object so
		/// the next Read returns that object without parsing.
		/// </summary>
		public static void Write(SaveData save, DivineHistoryReport report) {
			var markers = DivineRunState.GetMarkers(save);
			if (markers == null) return;
			var next = Marker + DivineHistoryJson.Write(report);
			int index = markers.FindIndex(value => value.StartsWith(Marker, StringComparison.Ordinal));
			if (index < 0) markers.Add(next); else markers[index] = next;
			Cache(save, markers, next, report);
		}
		/// <summary>
		/// Removes any earlier frozen report first, so a run that fails the mode check ends with
		/// none. Only classic data, or region runs holding Divine region data, are captured.
		/// </summary>
		public static void Capture(RunAggregateData run, SaveData save) {
			History.Remove(run);
			if (!DivineRunState.IsClassicData(save) && (!(run?.GetRunTypeEnum() == RunType.RunRegion && SaveSlot.IsDivineRegionData(save)))) return;
			var report = Read(save, create: true);
			if (report == null) return;
			int shards = DivineRunState.GetShards(save);
			// The battle and configuration lists are the live ones, not copies; this is harmless
			// because the snapshot is serialized right away.
			var final = new DivineHistoryReport {
				runId = report.runId, scoringRule = report.scoringRule, finalShardsKnown = true, finalShards = shards,
				shardScore = DivineShardScore.Bonus(shards, save.GetNumBattlesWon()), seedCode = report.seedCode,
				seedBaseline = report.seedBaseline, seedRulesChanged = report.seedRulesChanged,
				battles = report.battles, configurations = report.configurations
			};
			Remember(run, DivineHistoryJson.Write(final));
		}
		/// <summary>
		/// A parse failure is only logged and leaves Report null, but the raw JSON is still kept so
		/// it can be appended to the history entry. Remove must come first because
		/// ConditionalWeakTable.Add throws on an existing key.
		/// </summary>
		static void Remember(RunAggregateData run, string raw) {
			History.Remove(run);
			var cached = new Cached { Json = raw };
			try { cached.Report = Parse(raw); }
			catch (Exception ex) { Plugin.Log("Ignoring optional Divine history metrics: " + ex.Message); }
			History.Add(run, cached);
		}
		public static DivineHistoryReport Get(RunAggregateData run) {
			return run != null && History.TryGetValue(run, out var cached) ? cached.Report : null;
		}
		public static void ReadHistory(RunAggregateData run, string nativeJson) {
			if (run == null) return;
			// Clears the old entry even when the new JSON has no extension, so a run loaded
			// without the field shows no Divine data.
			History.Remove(run);
			string raw = DivineHistoryJson.Extension(nativeJson);
			if (!string.IsNullOrEmpty(raw)) Remember(run, raw);
		}
		/// <summary>
		/// Inserts the report as a quoted string field just before the last closing brace. For
		/// example, {"a":1} becomes {"a":1,"divineWarHistory":"..."}, while {} gets no leading
		/// comma. Input with no brace, or already holding the field, comes back unchanged, so
		/// repeated calls add nothing.
		/// </summary>
		public static string Append(string nativeJson, string reportJson) {
			if (string.IsNullOrEmpty(nativeJson) || string.IsNullOrEmpty(reportJson)) return nativeJson;
			int close = nativeJson.LastIndexOf('}');
			if (close < 0) return nativeJson;
			if (DivineHistoryJson.Extension(nativeJson) != null) return nativeJson;
			string ext = "\"divineWarHistory\":" + DivineHistoryJson.Write(reportJson);
			bool empty = nativeJson.Substring(0, close).TrimEnd().EndsWith("{", StringComparison.Ordinal);
			return nativeJson.Substring(0, close) + (empty ? "" : ",") + ext + nativeJson.Substring(close);
		}
		public static void WriteHistory(RunHistoryDataJson.RunEntry entry, RunAggregateData run) {
			// Appends only for runs that Capture or ReadHistory have stored.
			if (run != null && History.TryGetValue(run, out var cached)) entry.runDataJson = Append(entry.runDataJson, cached.Json);
		}
	}

	[HarmonyPatch(typeof(RunAggregateData), nameof(RunAggregateData.ResetData))]
	static class CaptureDivineHistoryMetrics {
		static void Postfix(RunAggregateData __instance, SaveData saveData) {
			DivineHistoryStorage.Safely(() => DivineHistoryStorage.Capture(__instance, saveData));
		}
	}
	[HarmonyPatch(typeof(RunHistoryDataJson.RunEntry), nameof(RunHistoryDataJson.RunEntry.SetRun))]
	static class SaveDivineHistoryMetrics {
		static void Postfix(RunHistoryDataJson.RunEntry __instance, RunAggregateData runData) {
			DivineHistoryStorage.Safely(() => DivineHistoryStorage.WriteHistory(__instance, runData));
		}
	}
	[HarmonyPatch(typeof(RunHistoryDataJson.RunEntry), nameof(RunHistoryDataJson.RunEntry.GetRun))]
	static class ReadDivineHistoryMetrics {
		static void Postfix(RunHistoryDataJson.RunEntry __instance, RunAggregateData __result) {
			DivineHistoryStorage.Safely(() => DivineHistoryStorage.ReadHistory(__result, __instance.runDataJson));
		}
	}

	[HarmonyPatch(typeof(SaveData), nameof(SaveData.GetScore))]
	static class AddDivineShardScore {
		/// <summary>
		/// Endless scores are left alone; for Divine or classic data the shard bonus is added with
		/// saturation.
		/// </summary>
		static void Postfix(SaveData __instance, bool isEndless, ref int __result) {
			try {
				if (!isEndless && (DivineRunState.IsDivineData(__instance) || DivineRunState.IsClassicData(__instance))) {
					__result = DivineShardScore.Add(__result, DivineRunState.GetShards(__instance), __instance.GetNumBattlesWon());
				}
			} catch (Exception ex) { Plugin.Error(ex); }
		}
	}

	[HarmonyPatch(typeof(RunSummaryDetailsUI), nameof(RunSummaryDetailsUI.Set))]
	static class DivineHistoryShardUI {
		static void Postfix(RunSummaryDetailsUI __instance, RunAggregateData data) {
			DivineHistoryStorage.Safely(() => Sync(__instance, data));
		}
		/// <summary>
		/// Reads the non-public goldScoreRow and its label by reflection; a missing row skips the
		/// update, and non-Divine runs pass a null report.
		/// </summary>
		static void Sync(RunSummaryDetailsUI details, RunAggregateData run) {
			var row = Plugin.Field<CurrencyScoreRow>(details, "goldScoreRow");
			if (row == null) return;
			var report = DivineHistory.IsDivine(run) ? DivineHistoryStorage.Get(run) : null;
			DivineRewardScoreText.History(Plugin.Field<TMP_Text>(row, "label"), report);
		}
	}
}
