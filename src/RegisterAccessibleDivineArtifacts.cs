/*
 * Postfix that replaces the game's accessible-relic list with whatever
 * DivineArtifactRegistry.Accessible builds from it.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DivineWar;

// Public natural Hoard path.
[HarmonyPatch(typeof(AllGameData), "CollectAllAccessibleRelicDatas")]
internal static class RegisterAccessibleDivineArtifacts {
    static void Postfix(AllGameData __instance, ref List<CollectableRelicData> __result) {
        __result = DivineArtifactRegistry.Accessible(__instance, __result);
    }
}
