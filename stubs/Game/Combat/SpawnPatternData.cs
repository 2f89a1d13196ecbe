// Stand-in for the game's SpawnPatternData: a battle's waves, each a pool of groups, and its bosses.
using System.Collections.Generic;

public class SpawnPatternData
{
    public enum BossType
    {
        None,
        TrueFinalBossV2
    }

    public class SpawnGroupPoolsDataList : Malee.ReorderableArray<SpawnGroupPoolData>
    {
    }

    public class TrueFinalBoss
    {
        public List<CharacterData> characters = new List<CharacterData>();
    }

    public SpawnGroupPoolsDataList spawnGroupWaves = new SpawnGroupPoolsDataList();
    public List<TrueFinalBoss> trueFinalBosses = new List<TrueFinalBoss>();
    public BossType bossType;
    public bool isLoopingScenario;
    public bool isOuterTrainBoss;
    public Dictionary<int, SpawnGroupData> selectedGroups = new Dictionary<int, SpawnGroupData>();

    public bool GetIsLoopingScenario() => isLoopingScenario;

    public bool IsOuterTrainBoss() => isOuterTrainBoss;

    public List<TrueFinalBoss> GetTrueFinalBosses() => trueFinalBosses;

    public int GetNumGroups(SaveManager saveManager, bool includeLocked = false) => spawnGroupWaves.Count;

    public void GetUnlockedWaves(SaveManager saveManager, List<SpawnGroupPoolData> unlocked)
    {
        unlocked.AddRange(spawnGroupWaves);
    }

    public SpawnGroupData GetGroup(SaveManager saveManager, int index)
    {
        if (selectedGroups.TryGetValue(index, out SpawnGroupData selected))
        {
            return selected;
        }
        SpawnGroupData group = index >= 0 && index < spawnGroupWaves.Count ? spawnGroupWaves[index]?.GetGroup(0) : null;
        if (group != null)
        {
            selectedGroups[index] = group;
        }
        return group;
    }

    public void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (SpawnGroupPoolData pool in spawnGroupWaves)
        {
            pool?.CollectReferencedCharacters(collected);
        }
        foreach (TrueFinalBoss boss in trueFinalBosses)
        {
            foreach (CharacterData character in boss.characters)
            {
                if (character != null && !collected.Contains(character))
                {
                    collected.Add(character);
                }
            }
        }
    }

    public void ResetState()
    {
        selectedGroups.Clear();
    }
}
