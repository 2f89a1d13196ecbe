// Stand-in for the game's MapSection: one distance of the map, laying its node data out on shared, left, right and pact node slots.
using System.Collections.Generic;
using UnityEngine;

public class MapSection : MonoBehaviour
{
    public class NodeDataAtLocation
    {
        public MapNodeData data;
        public RewardState.Location location;
    }

    public List<MapNodeUI> sharedMapNodes = new List<MapNodeUI>();
    public List<MapNodeUI> pactMapNodes = new List<MapNodeUI>();
    public List<MapNodeUI> leftMapNodes = new List<MapNodeUI>();
    public List<MapNodeUI> rightMapNodes = new List<MapNodeUI>();
    public MapObstacleSorter obstacleSorter;
    public Dictionary<MapScreen.BranchSelection, List<MapNodeUI>> mapNodesByBranch = new Dictionary<MapScreen.BranchSelection, List<MapNodeUI>>();
    public SaveManager saveManager;
    public AllGameManagers allGameManagers;
    public int mapDistance;
    public Camera mapCamera;

    public void Initialize(int mapDistance, AllGameManagers allGameManagers, Camera mapCamera)
    {
        this.mapDistance = mapDistance;
        this.allGameManagers = allGameManagers;
        this.mapCamera = mapCamera;
        saveManager = allGameManagers?.GetSaveManager();
        SetUpNodes();
    }

    public void SetUpNodes()
    {
        mapNodesByBranch = new Dictionary<MapScreen.BranchSelection, List<MapNodeUI>>
        {
            [MapScreen.BranchSelection.Shared] = new List<MapNodeUI>(),
            [MapScreen.BranchSelection.Left] = new List<MapNodeUI>(),
            [MapScreen.BranchSelection.Right] = new List<MapNodeUI>()
        };
        PlaceNodes(MapScreen.BranchSelection.Shared, sharedMapNodes);
        PlaceNodes(MapScreen.BranchSelection.Left, leftMapNodes);
        PlaceNodes(MapScreen.BranchSelection.Right, rightMapNodes);
        foreach (MapNodeUI node in pactMapNodes)
        {
            if (node != null && !mapNodesByBranch[MapScreen.BranchSelection.Shared].Contains(node))
            {
                node.gameObject.SetActive(false);
            }
        }
        if (obstacleSorter != null)
        {
            obstacleSorter.SortObstacles();
        }
    }

    private void PlaceNodes(MapScreen.BranchSelection branch, List<MapNodeUI> slots)
    {
        List<NodeDataAtLocation> entries = GetMapNodeDataForBranch(mapDistance, branch, saveManager);
        for (int i = 0; i < slots.Count; i++)
        {
            MapNodeUI slot = slots[i];
            if (slot == null)
            {
                continue;
            }
            if (i < entries.Count)
            {
                slot.Set(entries[i].data, entries[i].location, mapCamera, saveManager);
                mapNodesByBranch[branch].Add(slot);
            }
            else
            {
                slot.gameObject.SetActive(false);
            }
        }
    }

    public static List<NodeDataAtLocation> GetMapNodeDataForBranch(int mapDistance, MapScreen.BranchSelection branchSelection, SaveManager saveManager)
    {
        List<NodeDataAtLocation> result = new List<NodeDataAtLocation>();
        int branch = (int)branchSelection;
        NodeState state = saveManager?.GetRunState()?.GetNodeStateAtDistance(mapDistance);
        if (state?.mapNodes == null || branch < 0 || branch >= state.mapNodes.Count)
        {
            return result;
        }
        // The game lists its own kinds of node; node types that a plugin adds are not among them.
        foreach (MapNodeData data in state.mapNodes[branch].Nodes)
        {
            if (data != null && data.GetType().Assembly != typeof(MapNodeData).Assembly)
            {
                continue;
            }
            result.Add(new NodeDataAtLocation { data = data, location = new RewardState.Location(mapDistance, branch, result.Count) });
        }
        return result;
    }
}
