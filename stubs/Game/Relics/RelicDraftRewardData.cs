// Stand-in for the game's RelicDraftRewardData: a reward offering a draft of relics from a pool.
using System.Collections.Generic;

public class RelicDraftRewardData : GrantableRewardData
{
    public RelicPool draftPool;

    public RelicPool DraftPool => draftPool;

    public void GetRelicsFromClasses(List<CollectableRelicData> outList, ClassData mainClass, ClassData subClass)
    {
        outList.Clear();
        if (draftPool == null) return;
        var choices = new List<CollectableRelicData>();
        draftPool.GetAllChoices(choices);
        foreach (CollectableRelicData relic in choices)
        {
            ClassData linked = relic?.GetLinkedClass();
            if (relic != null && (linked == null || linked == mainClass || linked == subClass)) outList.Add(relic);
        }
    }
}
