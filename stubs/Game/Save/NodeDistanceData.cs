// Stand-in for the game's NodeDistanceData: one distance of a run's layout (its battle, battle rewards and map nodes).
using System.Collections.Generic;

public class NodeDistanceData
{
    public ScenarioData scenario;
    public List<ScenarioData> alternateScenarios = new List<ScenarioData>();
    public List<GrantableRewardData> battleRewards = new List<GrantableRewardData>();
    public List<MapNodeData> leftBranchNodes = new List<MapNodeData>();
    public List<MapNodeData> rightBranchNodes = new List<MapNodeData>();

    public ScenarioData GetScenario() => scenario;

    public void GetAllScenarioDatas(List<ScenarioData> scenarios)
    {
        if (scenario != null)
        {
            scenarios.Add(scenario);
        }
        scenarios.AddRange(alternateScenarios);
    }

    public List<GrantableRewardData> GetBattleRewards(SaveManager saveManager) =>
        new List<GrantableRewardData>(battleRewards);

    public NodeState CreateNodeState()
    {
        var state = new NodeState();
        state.mapNodes.Add(new NodeState.BranchGroup(leftBranchNodes));
        if (rightBranchNodes.Count > 0)
        {
            state.mapNodes.Add(new NodeState.BranchGroup(rightBranchNodes));
        }
        return state;
    }
}
