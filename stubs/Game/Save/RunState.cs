// Stand-in for the game's run state: where the run is (distance, branch, loop), battles completed and the map nodes per distance.
using System;
using System.Collections.Generic;

[Serializable]
public class RunState
{
    public int currentDistance;
    public int currentBranch;
    public int loopIndex;
    public int numBattlesCompleted;
    public List<int> chosenBranches = new List<int>();
    public List<NodeState> nodeStates = new List<NodeState>();

    public int GetCurrentDistance() => currentDistance;

    public void SetDistance(int distance) => currentDistance = distance;

    public int GetCurrentBranch() => currentBranch;

    public int GetLoopIndex() => loopIndex;

    public int GetNumBattlesCompleted() => numBattlesCompleted;

    public void IncrementBattlesCompleted() => numBattlesCompleted++;

    public int GetChosenBranchAtDistance(int distance) =>
        distance >= 0 && distance < chosenBranches.Count ? chosenBranches[distance] : -1;

    public NodeState GetNodeStateAtDistance(int distance, bool logIfMissing = true)
    {
        if (nodeStates != null && distance >= 0 && distance < nodeStates.Count && nodeStates[distance] != null)
        {
            return nodeStates[distance];
        }
        if (logIfMissing)
        {
            UnityEngine.Debug.LogWarning("No node state at distance " + distance);
        }
        return null;
    }

    public void SetNodeStates(List<NodeState> states) => nodeStates = states ?? new List<NodeState>();
}
