/*
 * Identifies and labels runs of the mod's modes in the run history. A Harmony postfix on run data
 * reset writes a marker into the run's challenge id. Postfixes on the history row and the details
 * screen then replace the run type label for every run IsDivine accepts.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DivineWar
{
    /// <summary>Names historical run summaries created by Divine or Divine Classic.</summary>
    internal static class DivineHistory
    {
        private const string Marker = "tch.divinewar.history.v1";
        private const string ClassicMarker = "tch.divinewar.classic.history.v1";

        /// <summary>
        /// Classic runs need their marker to count. Region runs count when marked, and also when
        /// unmarked if they have no challenge id and no souls in either the saved starting
        /// conditions or the run itself.
        /// </summary>
        internal static bool IsDivine(RunAggregateData run)
        {
            if (run == null) return false;
            if (IsClassic(run)) return true;
            if (run.GetRunTypeEnum() != RunType.RunRegion) return false;
            if (IsMarkedRegion(run)) return true;
            var saved = run.GetStartingConditionsCopy();
            return string.IsNullOrEmpty(run.GetChallengeId()) && (saved.Souls == null || saved.Souls.Count == 0) &&
                (run.GetSouls() == null || run.GetSouls().Count == 0);
        }
        internal static bool IsClassic(RunAggregateData run)
        { return run != null && SaveSlot.IsClassicType(run.GetRunTypeEnum()) && run.GetChallengeId() == ClassicMarker; }
        internal static bool IsMarkedRegion(RunAggregateData run)
        { return run != null && run.GetRunTypeEnum() == RunType.RunRegion && run.GetChallengeId() == Marker; }
        internal static string Label(RunAggregateData run)
        { return IsClassic(run) ? DivineText.Get("mode.classic") : DivineText.Get("mode.title"); }
        internal static void Mark(RunAggregateData run, SaveData saveData)
        {
            // Classic save data takes precedence; a region run gets the region marker only when
            // its save data is Divine region data, and all other runs are left unchanged.
            if (DivineRunState.IsClassicData(saveData)) run.SetChallengeId(ClassicMarker);
            else if (run.GetRunTypeEnum() == RunType.RunRegion && SaveSlot.IsDivineRegionData(saveData)) run.SetChallengeId(Marker);
        }
    }

    [HarmonyPatch(typeof(RunAggregateData), "ResetData")]
    internal static class MarkDivineHistory
    {
        private static void Postfix(RunAggregateData __instance, SaveData saveData) { DivineHistory.Mark(__instance, saveData); }
    }

    [HarmonyPatch(typeof(RunHistoryEntryUI), "Set")]
    internal static class LabelDivineHistoryRow
    {
        private static void Postfix(RunHistoryEntryUI __instance)
        {
            if (!DivineHistory.IsDivine(__instance.GetRunData())) return;
            // The label is looked up by field name and left unchanged when the lookup returns
            // null.
            var label = Plugin.Field<TextMeshProUGUI>(__instance, "runTypeLabel");
            if (label != null) label.text = DivineHistory.Label(__instance.GetRunData());
        }
    }

    [HarmonyPatch(typeof(RunSummaryDetailsUI), "Set")]
    internal static class LabelDivineHistoryDetails
    {
        private static void Postfix(RunSummaryDetailsUI __instance, RunAggregateData data)
        {
            if (!DivineHistory.IsDivine(data)) return;
            var label = Plugin.Field<TextMeshProUGUI>(__instance, "runTypeLabel");
            // Uses the data passed to Set, which the row patch instead reads from the entry.
            if (label != null) label.text = DivineHistory.Label(data);
        }
    }
}
