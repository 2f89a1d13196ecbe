/*
 * Runs after the deployment-phase hand is drawn. It sums the Value of starting-hand-size relic
 * effects whose relic maps to the CheatersHand port, then draws that many extra cards. A total of
 * zero or less draws nothing.
 */
namespace DivineWar;

using System.Collections.Generic;
using HarmonyLib;

[HarmonyPatch(typeof(CardManager), "DrawDeploymentPhaseHand")]
static class DivineCheatersHandDeployment {
    internal static void Postfix(CardManager __instance, RelicManager ___relicManager) {
        int extra = 0;
        foreach (var effect in ___relicManager.GetRelicEffects<RelicEffectChangeStartingHandSize>(new List<RelicEffectChangeStartingHandSize>())) {
            if (DivineArtifacts.PortFor(effect.SourceRelicState?.GetRelicDataID()) == "CheatersHand")
                extra += (int)effect.Value;
        }
        if (extra > 0) __instance.DrawCards(extra, null, CardType.Invalid, -1);
    }
}
