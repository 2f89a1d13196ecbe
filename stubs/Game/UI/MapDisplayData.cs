// Stand-in for the game's MapDisplayData: the minimap's per-section display rows.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MapDisplayData : ScriptableObject
{
    [Serializable]
    public class SectionDisplayData
    {
        public string sectionNameKey;
        public string leftNodeSlotOrder;
        public string rightNodeSlotOrder;
    }

    public List<SectionDisplayData> sectionDisplayData = new List<SectionDisplayData>();

    public List<SectionDisplayData> DisplayData => sectionDisplayData;
}
