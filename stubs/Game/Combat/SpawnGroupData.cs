// Stand-in for the game's SpawnGroupData: only what the plugin calls, reads by name or patches.
public class SpawnGroupData
{
    public class CharacterDataContainer { }
    public class CharacterDataContainerList : Malee.ReorderableArray<CharacterDataContainer> { }
    public void GetCharacters() { }
}
