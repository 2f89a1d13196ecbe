/*
 * Adjusts the native run setup flow for Classic divine runs. Before the next run starts, the save
 * slot is prepared for the requested run type. On the setup screen, the win-streak widgets are
 * cleared and the back button returns straight to the main menu. Both screen patches check
 * SaveSlot.CurrentMode and let native code run in every other mode.
 */
using HarmonyLib;
using ShinyShoe;

namespace DivineWar;

[HarmonyPatch(typeof(GameStateManager), "InnerStartNextRun")]
internal static class PrepareClassicDivineSetup
{
    private static void Prefix(GameStateManager __instance, RunType runType)
    {
        // Doing this in a prefix makes the slot preparation happen before native code starts the
        // run; the save manager is read from a private field by name.
        SaveSlot.PrepareClassicSetup(Plugin.Field<SaveManager>(__instance, "saveManager"), runType);
    }
}

/// <summary>Clears the native win streak displays on the Classic setup screen.</summary>
[HarmonyPatch(typeof(RunSetupScreen), "RefreshWinStreak")]
internal static class HideClassicDivineSetupStreak
{
    private static bool Prefix(RunSetupScreen __instance)
    {
        if (SaveSlot.CurrentMode != DivineRunMode.DivineClassic) return true;
        // The null-conditional calls skip any streak widget the screen lacks.
        Plugin.Field<WinStreakUI>(__instance, "winStreakUI")?.Refresh(null);
        Plugin.Field<WinStreakUI>(__instance, "trueFinalBossWinStreakUI")?.Refresh(null);
        // Returning false skips the native streak refresh, so the cleared widgets stay empty.
        return false;
    }
}

/// <summary>Returns to the main menu when leaving the Classic setup screen.</summary>
[HarmonyPatch(typeof(RunSetupScreen), "ApplyScreenInput")]
internal static class LeaveClassicDivineSetup
{
    private static bool Prefix(RunSetupScreen __instance, CoreInputControlMapping mapping,
        IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID, ref bool __result)
    {
        // Short-circuiting means the back button is only tried in Classic mode; any other input,
        // or any other mode, falls through to native handling.
        if (SaveSlot.CurrentMode != DivineRunMode.DivineClassic ||
            !Plugin.Field<GameUISelectableButton>(__instance, "backButton")
                .TryTrigger(mapping, triggeredUI, triggeredMappingID, false, false)) return true;
        __instance.SetScreenActive(false);
        Plugin.Field<ScreenManager>(__instance, "screenManager").ReturnToMainMenu();
        // Setting the result reports the input as handled, and returning false keeps the native
        // back handling from also running.
        __result = true;
        return false;
    }
}
