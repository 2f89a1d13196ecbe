/*
 * Puts a planned Classic temple node on the map and the minimap. After the save manager sets up
 * its native nodes, the plan is bound into the run's save markers. Each time a map section sets up
 * its nodes, the prefix first undoes any earlier move of the marker. The postfix then reuses the
 * first pact map node UI to show the planned node in the shared branch and shifts it to its
 * configured spot. The minimap patch sets its pact marker from the same plan by index.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DivineWar;

/// <summary>Shows the planned classic node in the map section's shared branch.</summary>
[HarmonyPatch(typeof(MapSection), "SetUpNodes")]
internal static class ShowClassicDivineNodes
{
    /// <summary>
    /// The shared branch key is the enum value -1; the postfix indexes the dictionary with it
    /// directly, so the lookup throws if that key is absent.
    /// </summary>
    private const MapScreen.BranchSelection SharedBranch = (MapScreen.BranchSelection)(-1);

    private static void Prefix(MapSection __instance, MapObstacleSorter ___obstacleSorter)
    {
        // The restore runs before native setup, so a marker moved by an earlier call is back at
        // its native parent, position and sibling index when setup runs again.
        ClassicMapNodePlacement.Restore(__instance, ___obstacleSorter);
    }

    private static void Postfix(MapSection __instance, SaveManager ___saveManager, int ___mapDistance,
        Camera ___mapCamera, MapObstacleSorter ___obstacleSorter, List<MapNodeUI> ___pactMapNodes,
        Dictionary<MapScreen.BranchSelection, List<MapNodeUI>> ___mapNodesByBranch)
    {
        // NodeAt gives null outside Classic slots and beyond the plan, so the marker is only
        // reused at planned distances.
        var node = ClassicNodePlan.NodeAt(___saveManager, ___mapDistance);
        if (node == null || ___pactMapNodes == null || ___pactMapNodes.Count == 0) return;
        var branch = ___mapNodesByBranch[SharedBranch];
        var marker = ___pactMapNodes[0];
        // This guard keeps the marker from being added to the branch twice.
        if (branch.Contains(marker)) return;
        // The last argument is the branch count before the add, which is the index the marker
        // takes once it is appended.
        var location = new RewardState.Location(___mapDistance, -1, branch.Count);
        marker.Set(node, location, ___mapCamera, ___saveManager);
        branch.Add(marker);
        ClassicMapNodePlacement.Apply(__instance, ___obstacleSorter, marker, ___mapDistance);
    }
}

/// <summary>Stores the classic node plan once the native nodes are set up.</summary>
[HarmonyPatch(typeof(SaveManager), "SetupNodes")]
internal static class CreateClassicDivineNodes
{
    private static void Postfix(SaveManager __instance)
    {
        ClassicNodePlan.Bind(__instance);
    }
}

/// <summary>Shows the planned classic node on the minimap.</summary>
[HarmonyPatch(typeof(MinimapSection), "Set")]
internal static class ShowClassicDivineMinimapNode
{
    private static void Postfix(SaveManager saveManager, int index, MinimapNodeMarker ___pactNode)
    {
        // NodeAt can still return null for an unplanned index, and that null is passed straight to
        // Set.
        if (!SaveSlot.IsClassicDivine(saveManager) || ___pactNode == null) return;
        ___pactNode.Set(ClassicNodePlan.NodeAt(saveManager, index), 0);
    }
}
