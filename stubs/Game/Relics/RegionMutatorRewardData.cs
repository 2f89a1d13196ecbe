// Stand-in for the game's RegionMutatorRewardData: a battle reward granting a region mutator.
public class RegionMutatorRewardData : GrantableRewardData
{
}
