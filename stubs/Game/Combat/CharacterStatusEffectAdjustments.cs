// Stand-in for the game's CharacterStatusEffectAdjustments: status stacks to show on a unit.
using System.Collections.Generic;

/// <summary>
/// Add appends an entry per call; equal status ids stay separate.
/// </summary>
public class CharacterStatusEffectAdjustments
{
    public class Entry
    {
        public string statusId;
        public RelicState sourceRelic;
        public int roomIndex;
        public int spawnIndex;
        public int numStacks;
    }

    public List<Entry> entries = new List<Entry>();

    public void Add(string statusId, RelicState sourceRelic, int roomIndex, int spawnIndex, int numStacks)
    {
        entries.Add(new Entry
        {
            statusId = statusId,
            sourceRelic = sourceRelic,
            roomIndex = roomIndex,
            spawnIndex = spawnIndex,
            numStacks = numStacks
        });
    }
}
