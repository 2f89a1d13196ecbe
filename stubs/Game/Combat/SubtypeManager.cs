// Stand-in for the game's SubtypeManager: finds registered subtypes by key.
using System.Collections.Generic;

public static class SubtypeManager
{
    public static List<SubtypeData> subtypes = new List<SubtypeData>();

    public static SubtypeData GetSubtypeData(string key) => subtypes.Find(subtype => subtype != null && subtype.Key == key);

    public static List<SubtypeData> GetSubtypeData(List<string> keys)
    {
        var result = new List<SubtypeData>();
        foreach (string key in keys)
        {
            SubtypeData subtype = GetSubtypeData(key);
            if (subtype != null)
            {
                result.Add(subtype);
            }
        }
        return result;
    }
}
