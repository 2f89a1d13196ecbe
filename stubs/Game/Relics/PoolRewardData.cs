// Stand-in for the game's PoolRewardData: a reward drawn from a pool, with its choice filters.
using System.Collections.Generic;

public class PoolRewardData : GrantableRewardData
{
    [System.Flags]
    public enum GrantableClass
    {
        Primary = 1,
        Wizard = 2,
        Neutral = 4,
    }

    [System.Flags]
    public enum GrantableRarity
    {
        Base = 1,
        Common = 2,
        Rare = 4,
    }

    public class RandomChoiceData
    {
        public SaveManager saveManager;
        public bool allRaritiesEquallyLikely;
        public GrantableClass classFilter;
        public GrantableRarity rarityFilter;
        public List<string> excludedIds = new List<string>();
    }
}
