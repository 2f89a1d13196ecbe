// Stand-in for the game's MapObjects.MapNodeData.RegionRewardUpgradeRewardData: only what the plugin calls, reads by name or patches.
namespace MapObjects.MapNodeData
{
    public class RegionRewardUpgradeRewardData : GrantableRewardData { }
}
