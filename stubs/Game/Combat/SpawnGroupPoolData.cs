// Stand-in for the game's SpawnGroupPoolData: only what the plugin calls, reads by name or patches.
public class SpawnGroupPoolData
{
    public class SpawnGroupDataList : Malee.ReorderableArray<SpawnGroupData> { }
}
