// Stand-in for the game's MerchantData: a shop node and the rewards it sells.
using System.Collections.Generic;

public class MerchantData : MapNodeData
{
    public class Reward
    {
        public GrantableRewardData RewardData { get; set; }
    }

    public List<Reward> rewards = new List<Reward>();

    public Reward GetReward(int index) => index >= 0 && index < rewards.Count ? rewards[index] : null;
}
