/*
 * Runs after the game's node setup on a Divine save. It may first add a temple to a starting row
 * that lacks one. It then strips story events and pregenerated relic rewards from the first two
 * rows of each of the four region entries. Last, it writes every route plan into the save, so
 * later previews and applications read fixed plans instead of regenerating them.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace DivineWar {
    // After node setup, clears story events and resource rewards from the
    // region entry rows and persists the route plans.
    [HarmonyPatch(typeof(SaveManager), "SetupNodes")]
    internal static class ClearUnboundDivineResources {
        private static void Postfix(SaveManager __instance) {
            if (!SaveSlot.IsRegionDivine(__instance)) {
                return;
            }
            // Make sure the starting row offers a temple.
            NodeState first = __instance.GetRunState().GetNodeStateAtDistance(0);
            // A temple is added only when distance 0 has a single branch group with at least two
            // nodes, none of them a temple. Its kind is drawn from the configured initial pool on
            // the map-node random stream.
            if (first?.mapNodes != null && first.mapNodes.Count == 1 &&
                first.mapNodes[0].Nodes.Count >= 2 &&
                !first.mapNodes[0].Nodes.Exists(x => x is TempleNodeData)) {
                int pick = RandomManager.Range(0, Plugin.NodeSettings.InitialNodePool.Count, RngId.MapNode);
                TempleKind kind = Plugin.NodeSettings.InitialNodePool[pick];
                first.mapNodes[0].Add(TempleNodeData.GetOrCreate(kind, 0,
                    __instance.GetAllGameData(), null));
                Plugin.Log("Divine starting node: " + kind);
            }
            object active = AccessTools.Property(typeof(SaveManager), "ActiveSaveData").GetValue(__instance, null);
            List<StoryEventState> events = (List<StoryEventState>)AccessTools.Field(
                typeof(SaveData), "storyEventStates").GetValue(active);
            List<SaveData.PregeneratedRelicReward> relics = (List<SaveData.PregeneratedRelicReward>)AccessTools.Field(
                typeof(SaveData), "pregeneratedRelicRewards").GetValue(active);
            // Each entry index 0 to 3 has two rows starting at its region start distance, so eight
            // distances are cleared.
            for (int entry = 0; entry < 4; entry++) {
                for (int row = 0; row < 2; row++) {
                    int distance = RegionRunSetupHelper.GetRegionStartDistance(entry) + row;
                    // This must run before the RemoveAll below, because it finds the relic rewards
                    // to drop through the events still active at this distance.
                    ResourceNodePlan.RemoveUnusedEventRewards(events, relics, distance);
                    events.RemoveAll(x => x.IsActive(distance));
                    DivineRegionMutatorRewards.RemoveResourceRewardsAtDistance(__instance, relics, distance);
                }
            }
            // Persist the complete seeded route set.
            ResourceNodePlan.SaveAllPlans(__instance);
        }
    }
}
