// Stand-in for the game's SubtypeData: a unit subtype, known by its key.
public class SubtypeData : GameData
{
    public string key = "";
    public bool isNone;
    public bool isChampion;
    public bool isPyre;
    public bool isTreasureCollector;

    public string Key => key;

    public bool IsNone => isNone;

    public bool IsChampion => isChampion;

    public bool IsPyre => isPyre;

    public bool IsTreasureCollector => isTreasureCollector;
}
