/*
 * Keeps Divine runs out of the game's native win streaks. The victory and defeat tracking prefixes
 * set a thread-static Isolated flag while a Divine save is being tracked, and the finalizers
 * restore the previous value. While the flag is set, the native increment and reset are skipped
 * for Soul Savior streaks and for Divine Classic mode, and a Divine save reports no active-run
 * streak at all.
 */
using HarmonyLib;

namespace DivineWar
{
    internal static class DivineWinStreak
    {
        /// <summary>
        /// Per-thread so concurrent tracking on other threads is unaffected.
        /// </summary>
        [System.ThreadStatic] internal static bool Isolated;
        /// <summary>
        /// Divine means a classic-type run in a classic Divine slot, or a region run whose slot is
        /// region Divine or whose active run data is Divine.
        /// </summary>
        internal static bool IsDivine(SaveManager save) =>
            save != null && (SaveSlot.IsClassicDivine(save) && SaveSlot.IsClassicType(save.GetRunType()) ||
                save.GetRunType() == RunType.RunRegion &&
                (SaveSlot.IsRegionDivine(save) || DivineRunState.IsDivineData(DivineRunState.ActiveData(save))));
    }

    [HarmonyPatch(typeof(SaveManager), "TrackClassVictory")]
    internal static class IsolateDivineWinStreakVictory
    {
        private static void Prefix(SaveManager __instance, out bool __state)
        {
            // The previous value is saved and only OR-ed, so nested tracking calls keep an outer
            // true.
            __state = DivineWinStreak.Isolated;
            DivineWinStreak.Isolated |= DivineWinStreak.IsDivine(__instance);
        }
        /// <summary>
        /// Harmony finalizers run even when the original throws, so the flag cannot stay set after
        /// an error.
        /// </summary>
        private static void Finalizer(bool __state) { DivineWinStreak.Isolated = __state; }
    }

    [HarmonyPatch(typeof(SaveManager), "TrackClassDefeat")]
    internal static class IsolateDivineWinStreakDefeat
    {
        private static void Prefix(SaveManager __instance, out bool __state)
        {
            __state = DivineWinStreak.Isolated;
            DivineWinStreak.Isolated |= DivineWinStreak.IsDivine(__instance);
        }
        private static void Finalizer(bool __state) { DivineWinStreak.Isolated = __state; }
    }

    [HarmonyPatch(typeof(MetagameSaveData), "TrackClassVictory_IncreaseWinStreak")]
    internal static class SkipDivineNativeStreakIncrement
    {
        /// <summary>
        /// Returning false skips the native increment; it runs normally unless isolated and the
        /// streak is Soul Savior or the mode is Divine Classic.
        /// </summary>
        private static bool Prefix(bool isSoulSavior) =>
            !DivineWinStreak.Isolated || !isSoulSavior && SaveSlot.CurrentMode != DivineRunMode.DivineClassic;
    }

    [HarmonyPatch(typeof(MetagameSaveData), "ResetWinStreak")]
    internal static class SkipDivineNativeStreakReset
    {
        private static bool Prefix(bool isSoulSavior) =>
            !DivineWinStreak.Isolated || !isSoulSavior && SaveSlot.CurrentMode != DivineRunMode.DivineClassic;
    }

    [HarmonyPatch(typeof(SaveManager), "GetWinStreakDataForActiveRunType")]
    internal static class HideNativeStreakForDivineRun
    {
        private static bool Prefix(SaveManager __instance, ref WinStreak __result)
        {
            if (!DivineWinStreak.IsDivine(__instance)) return true;
            // A null streak with false skips the native lookup, so Divine runs show no native
            // streak.
            __result = null;
            return false;
        }
    }
}
