/*
 * Two prefixes skip the native increase and reset of the random true-final-boss win streak when
 * divine streaks are isolated and the mode is DivineClassic. In any other case, native code runs.
 */
using HarmonyLib;

namespace DivineWar;

/// <summary>Suppresses the native random win streak side effects in Classic.</summary>
[HarmonyPatch(typeof(MetagameSaveData), nameof(MetagameSaveData.TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak))]
internal static class SkipClassicDivineRandomStreakIncrease
{
    /// <summary>
    /// Returning false skips the native method only when both conditions hold.
    /// </summary>
    private static bool Prefix()
        => !DivineWinStreak.Isolated || SaveSlot.CurrentMode != DivineRunMode.DivineClassic;
}

[HarmonyPatch(typeof(MetagameSaveData), nameof(MetagameSaveData.ResetWinStreakForTrueFinalBossMaxAscensionRandom))]
internal static class SkipClassicDivineRandomStreakReset
{
    private static bool Prefix()
        => !DivineWinStreak.Isolated || SaveSlot.CurrentMode != DivineRunMode.DivineClassic;
}
