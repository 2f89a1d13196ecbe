/*
 * Harmony postfixes that relabel the game-over screen and the run-info panel for divine runs.
 * Classic and region divine runs each get their own title text.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DivineWar;

[HarmonyPatch(typeof(GameOverScreen), "Initialize")]
internal static class DivineResultTitle
{
    /// <summary>
    /// Reads the screen's private fields through Plugin.Field. A run is classic when either its
    /// history or the save says so. Results always runs, with no history for non-divine runs. For
    /// divine runs the two win-streak panels are cleared.
    /// </summary>
    private static void Postfix(GameOverScreen __instance)
    {
        SaveManager save = Plugin.Field<SaveManager>(__instance, "saveManager");
        RunAggregateData run = Plugin.Field<RunAggregateData>(__instance, "currentRunData");
        bool classic = DivineHistory.IsClassic(run) || SaveSlot.IsClassicDivine(save);
        bool divine = classic || DivineWinStreak.IsDivine(save);
        DivineHistoryStorage.Safely(() => DivineRewardScoreText.Results(__instance, divine ? DivineHistoryStorage.Get(run) : null));
        if (!divine)
        {
            return;
        }
        Plugin.Field<WinStreakIncreaseUI>(__instance, "winStreakUI")?.Clear();
        Plugin.Field<WinStreakIncreaseUI>(__instance, "trueFinalBossWinStreakUI")?.Clear();

        TextMeshProUGUI label = Plugin.Field<TextMeshProUGUI>(__instance, "titleLabel");
        if (save == null || label == null)
        {
            return;
        }
        if (classic)
        {
            if (run == null)
            {
                return;
            }
            bool victory = run.GetVictory();
            // Classic titles compare battles won with the run length excluding the true final
            // boss.
            int length = SaveManager.GetRunLengthWithoutTrueFinalBoss(false, false, false, save.GetBalanceData());
            label.text = ClassicRunRules.ResultTitle(victory, run.GetNumBattlesWon(), length);
            Plugin.Field<GameObject>(__instance, "victoryHeader")?.SetActive(victory);
            Plugin.Field<GameObject>(__instance, "defeatHeader")?.SetActive(!victory);
            return;
        }
        // Region runs are titled by whether the final boss was won.
        label.text = DivineRunState.FinalBossWon(save) ? DivineText.Get("result.regionVictory") : DivineText.Get("result.regionDefeat");
    }
}

[HarmonyPatch(typeof(RunInfo), "Initialize")]
internal static class LabelDivineRunInfo
{
    /// <summary>
    /// Replaces the run-type label for divine saves only, using the classic or region mode title.
    /// </summary>
    private static void Postfix(RunInfo __instance, SaveManager saveManager)
    {
        if (!DivineWinStreak.IsDivine(saveManager))
        {
            return;
        }
        TMP_Text label = Plugin.Field<TMP_Text>(__instance, "runTypeLabel");
        if (label != null)
        {
            label.text = SaveSlot.IsClassicDivine(saveManager) ? DivineText.Get("mode.classic") : DivineText.Get("mode.title");
        }
    }
}
