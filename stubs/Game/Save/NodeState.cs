// Stand-in for the game's NodeState: the map nodes of one distance, one branch group per branch.
using System;
using System.Collections.Generic;

[Serializable]
public class NodeState
{
    [Serializable]
    public class BranchGroup
    {
        public List<MapNodeData> Nodes = new List<MapNodeData>();
        public List<MapNodeData> RandomizedNodesData = new List<MapNodeData>();

        public BranchGroup()
        {
        }

        public BranchGroup(IEnumerable<MapNodeData> nodes)
        {
            Nodes.AddRange(nodes);
        }

        public void Add(MapNodeData node) => Nodes.Add(node);

        public void Replace(MapNodeData node, int index) => Nodes[index] = node;

        public void ClearMapNodeData()
        {
            Nodes = new List<MapNodeData>();
            RandomizedNodesData = new List<MapNodeData>();
        }
    }

    public List<BranchGroup> mapNodes = new List<BranchGroup>();
}
