// Stand-in for the game's GameData: the base of every data asset, found by id.
public class GameData : UnityEngine.ScriptableObject
{
    protected string id;
    public string GetID() => id;
    public string GetAssetKey() => name;
}
