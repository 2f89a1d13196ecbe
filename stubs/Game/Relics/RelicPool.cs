// Stand-in for the game's RelicPool: the relics a draft reward picks from.
using System.Collections.Generic;

public class RelicPool : UnityEngine.ScriptableObject
{
    public List<CollectableRelicData> relicDataChoices = new List<CollectableRelicData>();

    public void GetAllChoices(List<CollectableRelicData> outList) => outList.AddRange(relicDataChoices);
}
