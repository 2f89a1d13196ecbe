// Stand-in for the game's RegionRunSetupHelper: where each region sits on a region run and which nodes it offers.
using System.Collections.Generic;
using System.Linq;

public static class RegionRunSetupHelper
{
    public static int FirstRegionDistance = 1;
    public static int RegionLength = 2;

    public static int GetRegionStartDistance(int regionIndex) => FirstRegionDistance + regionIndex * RegionLength;

    public static int GetRegionEndDistance(int regionIndex) => GetRegionStartDistance(regionIndex) + RegionLength - 1;

    public static void DistributeNodes(SaveManager saveManager, RelicManager relicManager)
    {
        saveManager.CreateNodeStates();
    }

    public static void GetCentralRewardsForRegion(int regionIndex, SaveManager saveManager, List<MapNodeData> results)
    {
        RunState runState = saveManager?.GetRunState();
        if (runState == null)
        {
            return;
        }
        for (int distance = GetRegionStartDistance(regionIndex); distance <= GetRegionEndDistance(regionIndex); distance++)
        {
            NodeState state = runState.GetNodeStateAtDistance(distance, false);
            if (state == null || state.mapNodes.Count == 0)
            {
                continue;
            }
            IEnumerable<MapNodeData> central = state.mapNodes[0].Nodes;
            foreach (NodeState.BranchGroup group in state.mapNodes.Skip(1))
            {
                central = central.Where(group.Nodes.Contains);
            }
            results.AddRange(central);
        }
    }
}
