// Stand-in for the game's EnhancerPoolRewardData: a shop reward drawn from an enhancer pool.
public class EnhancerPoolRewardData : PoolRewardData
{
    public EnhancerPool relicPool;
}
