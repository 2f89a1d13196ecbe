// Stand-in for the game's EquipmentMergeRewardData: only what the plugin calls, reads by name or patches.
public class EquipmentMergeRewardData 
{
    public void GrantTemporaryReward() { }
}
