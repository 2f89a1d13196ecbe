// Stand-in for the game's CompendiumSectionBlessings: the logbook's relic section, filling its collections and count.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class CompendiumSectionBlessings : MonoBehaviour
{
    public TextMeshProUGUI countLabel;
    public List<CompendiumRelicCollection> collectionUIs = new List<CompendiumRelicCollection>();
    public List<CompendiumRelicCollection.Data> collectionDatas = new List<CompendiumRelicCollection.Data>();

    private void InitializeImpl()
    {
        int total = 0;
        for (int i = 0; i < collectionUIs.Count; i++)
        {
            CompendiumRelicCollection collection = collectionUIs[i];
            if (collection == null)
            {
                continue;
            }
            if (i < collectionDatas.Count)
            {
                CompendiumRelicCollection.Data source = collectionDatas[i];
                collection.Set(new CompendiumRelicCollection.Data { relics = new List<RelicData>(source?.relics ?? new List<RelicData>()) });
                total += collection.NumRelicsTotal;
            }
            else
            {
                collection.Clear();
            }
        }
        TextMeshProHelper.SetTextSafe(countLabel, total.ToString());
    }

    public void Initialize()
    {
        InitializeImpl();
    }
}
