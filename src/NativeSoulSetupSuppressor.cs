/*
 * Harmony patches that remove souls from run setup in Divine regions. They empty the starting soul
 * lists, block adding a selected soul, replace the two soul intro coroutines with one that yields
 * once, skip saving the setup screen state, hide the soul slots and edit button, and route the
 * back button to the main menu. Outside Divine regions each patch lets native behaviour run, and
 * HideSoulControls shows the edit button again.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using ShinyShoe;
using UnityEngine;

namespace DivineWar;

/// <summary>
/// Runs in Divine regions start without souls, and the soul setup
/// controls and tutorials are skipped.
/// </summary>
[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), nameof(SoulSaviorRunSetupScreen.CreateStartingConditions))]
internal static class NoStartingSouls
{
    /// <summary>
    /// Runs after the native method has built the conditions, and overwrites both soul lists with
    /// empty ones.
    /// </summary>
    private static void Postfix(ref StartingConditions __result)
    {
        if (!SaveSlot.IsRegionDivine())
        {
            return;
        }

        __result.SetSoulIds(new List<string>());
        __result.SetQuickRestartSoulIds(new List<string>());
    }
}

[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.AddSelectedSoul))]
internal static class NoDivineSouls
{
    private static bool Prefix(SaveManager __instance)
    {
        // Returning false skips the native method, so a Divine region save never records a
        // selected soul.
        return !SaveSlot.IsRegionDivine(__instance);
    }
}

[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), "TrySoulSaviorIntroCoroutine")]
internal static class SkipSoulSetupTutorial
{
    /// <summary>
    /// Setting __result and returning false replaces the native intro coroutine, and the caller
    /// runs the short one instead.
    /// </summary>
    private static bool Prefix(ref IEnumerator __result)
    {
        if (!SaveSlot.IsRegionDivine())
        {
            return true;
        }

        __result = SkipSoulTutorialCoroutine.Run();
        return false;
    }
}

internal static class SkipSoulTutorialCoroutine
{
    internal static IEnumerator<object> Run()
    {
        // A single null yield, so the coroutine ends after one step without showing anything.
        yield return null;
    }
}

[HarmonyPatch(typeof(RegionSelectionScreen), "TrySoulsMenuIntroCoroutine")]
internal static class SkipSoulRegionTutorial
{
    private static bool Prefix(ref IEnumerator __result)
    {
        if (!SaveSlot.IsRegionDivine())
        {
            return true;
        }

        __result = SkipSoulTutorialCoroutine.Run();
        return false;
    }
}

[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), "SaveState")]
internal static class KeepNativeSetupPreferences
{
    private static bool Prefix()
    {
        // Skipping SaveState during Divine setup leaves the preferences stored by native setups
        // untouched.
        return !SaveSlot.IsRegionDivine();
    }
}

[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), "Initialize")]
internal static class HideSoulControls
{
    private static void Postfix(SoulSaviorRunSetupScreen __instance)
    {
        if (!SaveSlot.IsRegionDivine())
        {
            // The button is shown again outside Divine regions because a Divine setup on the same
            // screen object may have hidden it.
            Plugin.Field<GameUISelectableButton>(__instance, "editSoulsButton")?.gameObject.SetActive(true);
            return;
        }

        foreach (string field in new[] { "soulItem1Root", "soulItem2Root", "soulItem3Root" })
        {
            Plugin.Field<GameObject>(__instance, field)?.SetActive(false);
        }

        Plugin.Field<GameUISelectableButton>(__instance, "editSoulsButton")?.gameObject.SetActive(false);
    }
}

/// <summary>
/// In Divine regions the setup back button returns to the main menu.
/// </summary>
[HarmonyPatch(typeof(SoulSaviorRunSetupScreen), nameof(SoulSaviorRunSetupScreen.ApplyScreenInput))]
internal static class ReturnToMainMenu
{
    /// <summary>
    /// Only the back button is intercepted. Any other input, or any input outside Divine regions,
    /// falls through to the native handler.
    /// </summary>
    private static bool Prefix(
        SoulSaviorRunSetupScreen __instance,
        CoreInputControlMapping mapping,
        IGameUIComponent triggeredUI,
        InputManager.Controls triggeredMappingID,
        ref bool __result
    )
    {
        if (!SaveSlot.IsRegionDivine())
        {
            return true;
        }

        if (!Plugin.Field<GameUISelectableButton>(__instance, "backButton").TryTrigger(
            mapping,
            triggeredUI,
            triggeredMappingID))
        {
            return true;
        }

        __instance.SetScreenActive(false);
        Plugin.Field<ScreenManager>(__instance, "screenManager").SetScreenActive(ScreenName.MainMenu, true);
        // Setting __result to true reports the input as handled.
        __result = true;
        return false;
    }
}
