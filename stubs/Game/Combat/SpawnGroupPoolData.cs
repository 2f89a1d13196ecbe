// Stand-in for the game's SpawnGroupPoolData: the groups one wave may use.
using System.Collections.Generic;

public class SpawnGroupPoolData
{
    public class SpawnGroupDataList : Malee.ReorderableArray<SpawnGroupData>
    {
    }

    public SpawnGroupDataList possibleGroups = new SpawnGroupDataList();

    public int GetNumGroups() => possibleGroups.Count;

    internal SpawnGroupData GetGroup(int index) =>
        index >= 0 && index < GetNumGroups() ? possibleGroups[index] : null;

    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (SpawnGroupData group in possibleGroups)
        {
            group?.CollectReferencedCharacters(collected);
        }
    }
}
