// Stand-in for the game's EnhancerPool: the enhancers a shop reward picks from.
using System;
using System.Collections.Generic;

public class EnhancerPool : UnityEngine.ScriptableObject
{
    public List<EnhancerData> enhancers = new List<EnhancerData>();

    public void GetAllChoices(List<EnhancerData> outList) => outList.AddRange(enhancers);

    public List<EnhancerData> GetFilteredChoices(PoolRewardData.RandomChoiceData randomChoiceData)
    {
        var result = new List<EnhancerData>();
        foreach (EnhancerData enhancer in enhancers)
        {
            if (enhancer == null || randomChoiceData.excludedIds?.Contains(enhancer.GetID()) == true) continue;
            if (!Enum.TryParse(enhancer.GetRarity().ToString(), out PoolRewardData.GrantableRarity rarity)
                || (randomChoiceData.rarityFilter & rarity) == 0) continue;
            if ((randomChoiceData.classFilter & ClassOf(enhancer, randomChoiceData.saveManager)) == 0) continue;
            result.Add(enhancer);
        }
        return result;
    }

    private static PoolRewardData.GrantableClass ClassOf(EnhancerData enhancer, SaveManager saveManager)
    {
        ClassData linked = enhancer.GetLinkedClass();
        if (linked == null) return PoolRewardData.GrantableClass.Neutral;
        if (saveManager != null && linked == saveManager.GetMainClass()) return PoolRewardData.GrantableClass.Primary;
        if (saveManager != null && linked == saveManager.GetSubClass()) return PoolRewardData.GrantableClass.Wizard;
        return 0;
    }
}
