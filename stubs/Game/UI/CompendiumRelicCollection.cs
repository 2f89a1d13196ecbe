// Stand-in for the game's CompendiumRelicCollection: one relic collection of the logbook.
using System.Collections.Generic;
using UnityEngine;

public class CompendiumRelicCollection : MonoBehaviour
{
    public class Data
    {
        public List<RelicData> relics = new List<RelicData>();
    }

    public Data data;

    public int NumRelicsTotal => data?.relics?.Count ?? 0;

    public void Set(Data data)
    {
        this.data = data;
        gameObject.SetActive(true);
    }

    public void Clear()
    {
        data = null;
        gameObject.SetActive(false);
    }
}
