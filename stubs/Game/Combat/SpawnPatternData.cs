// Stand-in for the game's SpawnPatternData: only what the plugin calls, reads by name or patches.
public class SpawnPatternData
{
    public class SpawnGroupPoolsDataList : Malee.ReorderableArray<SpawnGroupPoolData> { }
    public void CollectReferencedCharacters() { }
    public void ResetState() { }
}
