// Stand-in for the game's MapObjects.MapNodeData.RegionRewardUpgradeRewardData: a region reward that upgrades another.
namespace MapObjects.MapNodeData
{
    public class RegionRewardUpgradeRewardData : GrantableRewardData
    {
    }
}
