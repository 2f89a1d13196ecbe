// Stand-in for the game's RewardNodeData: a map node that grants a list of rewards.
using System.Collections.Generic;

public class RewardNodeData : MapNodeData
{
    public ClassData requiredClass;
    public bool isBannerNode;
    public bool isSoulSaviorUpgradedNode;
    public List<GrantableRewardData> rewards = new List<GrantableRewardData>();

    public ClassData RequiredClass => requiredClass;
    public bool GetIsBannerNode() => isBannerNode;
    public bool GetIsSoulSaviorUpgradedNode() => isSoulSaviorUpgradedNode;
    public List<GrantableRewardData> GetRewards() => rewards;
}
