using HarmonyLib;

namespace DivineWar;

/// <summary>Marks the active classic run data before the native save is written.</summary>
[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save))]
internal static class MarkClassicDivineSave
{
    private static void Prefix(SaveManager __instance)
    {
        // The mark goes in before the native write, so it is saved with the run.
        if (SaveSlot.IsClassicDivine(__instance) && SaveSlot.IsClassicType(__instance.GetRunType()))
            DivineRunState.MarkClassic(DivineRunState.ActiveData(__instance));
    }
}
