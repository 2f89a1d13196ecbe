/*
 * Harmony patches that let temple map nodes be found by id and shown on the run map. The
 * FindMapNodeData prefix answers temple ids with nodes from TempleNodeData.GetOrCreate instead of
 * the native lookup. The region-preview postfix resets the node icon's tint to white. The branch
 * postfix works only in divine regions: it appends every TempleNodeData stored in the run state
 * for a given distance and branch to that map section's node list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DivineWar
{
    /// <summary>
    /// Two id forms are accepted: "tch.divinewar.temple.v1.&lt;variant&gt;" with no kind, and
    /// "tch.divinewar.temple.v2.&lt;Kind&gt;.&lt;variant&gt;". For example,
    /// "tch.divinewar.temple.v2.Unit.1" gives Unit, variant 1. v1 variants must be 0 or 1, v2 variants
    /// (Classic slots are map distances) not negative, and any other id falls through to the native lookup.
    /// </summary>
    [HarmonyPatch(typeof(AllGameData), nameof(AllGameData.FindMapNodeData))]
    internal static class LoadTempleNodes
    {
        /// <summary>
        /// Returning false skips the native FindMapNodeData and hands back __result. Returning true
        /// lets the native lookup run unchanged.
        /// </summary>
        static bool Prefix(AllGameData __instance, string id, ref MapNodeData __result)
        {
            if (id == null) return true;
            const string primary = "tch.divinewar.temple.v1.";
            if (id.StartsWith(primary, StringComparison.Ordinal))
            {
                // A v1 suffix that is not a number, or is outside 0..1, falls through to the
                // native lookup. For example "tch.divinewar.temple.v1.2" falls through.
                if (!int.TryParse(id.Substring(primary.Length), out int v) || v < 0 || v > 1) return true;
                __result = TempleNodeData.GetOrCreate(v, __instance); return false;
            }
            const string prefix = "tch.divinewar.temple.v2.";
            if (!id.StartsWith(prefix, StringComparison.Ordinal)) return true;
            var parts = id.Substring(prefix.Length).Split('.');
            // The suffix must split into exactly two parts, so "Unit.1.2" (three parts) falls
            // through, as does a kind name that TempleKind does not parse.
            if (parts.Length != 2 || !Enum.TryParse(parts[0], out TempleKind kind) || !int.TryParse(parts[1], out int variant) || variant < 0) return true;
            __result = TempleNodeData.GetOrCreate(kind, variant, __instance); return false;
        }
    }

    // Shows region preview icons untinted.
    [HarmonyPatch(typeof(RegionSelectionMapNodeDisplay), nameof(RegionSelectionMapNodeDisplay.Setup))]
    internal static class PreviewTempleArtwork
    {
        static void Postfix(RegionSelectionMapNodeDisplay __instance, MapNodeData mapNodeData)
        {
            var icon = Plugin.Field<UnityEngine.UI.Image>(__instance, "icon");
            if (icon != null) icon.color = Color.white;
        }
    }

    [HarmonyPatch(typeof(MapSection), nameof(MapSection.GetMapNodeDataForBranch))]
    internal static class ShowTempleNodes
    {
        static void Postfix(int mapDistance, MapScreen.BranchSelection branchSelection, SaveManager saveManager,
            ref List<MapSection.NodeDataAtLocation> __result)
        {
            if (!SaveSlot.IsRegionDivine(saveManager) || __result == null) return;
            int branch = (int)branchSelection;
            var node = saveManager.GetRunState().GetNodeStateAtDistance(mapDistance);
            // Guards against a missing run node and a branch index outside that node's mapNodes
            // list.
            if (node == null || branch < 0 || branch >= node.mapNodes.Count) return;
            // At distance 0 temple orders continue after the entries already in the list. For
            // example, with two existing entries the first temple gets order 2. At any other
            // distance the orders start from 0.
            int order = mapDistance == 0 ? __result.Count : 0;
            foreach (var candidate in node.mapNodes[branch].Nodes)
                if (candidate is TempleNodeData temple)
                    __result.Add(new MapSection.NodeDataAtLocation { data = temple, location = new RewardState.Location(mapDistance, branch, order++) });
        }
    }
}
