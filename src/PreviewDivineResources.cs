/*
 * Replaces the game's central-reward preview for an unvisited Divine region with the shared nodes
 * of its planned pre-boss and post-boss sections.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DivineWar {
    // Preview the planned shared nodes of an unvisited region.
    [HarmonyPatch(typeof(RegionRunSetupHelper), "GetCentralRewardsForRegion")]
    internal static class PreviewDivineResources {
        private static bool Prefix(int regionIndex, SaveManager saveManager, List<MapNodeData> results) {
            if (!SaveSlot.IsRegionDivine(saveManager) || saveManager.HasRegionBeenVisited(regionIndex)) {
                return true;
            }
            // The number of visited regions is the entry ordinal this region would take; from the
            // fifth entry on, the game's own preview is used.
            int ordinal = saveManager.GetVisitedRegions().Count;
            if (ordinal >= 4) {
                return true;
            }
            for (int section = 0; section < 2; section++) {
                results.AddRange(ResourceNodePlan.Build(saveManager, ordinal, regionIndex, section).Shared);
            }
            // Returning false skips the original method, so the game adds nothing to results
            // beyond the planned nodes above.
            return false;
        }
    }
}
