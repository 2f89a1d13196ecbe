// Stand-in for the game's SpawnGroupData: one wave's slots, each holding a unit or the boss, and the unit a held covenant (by relic id) puts in its place.
using System.Collections.Generic;

public class SpawnGroupData
{
    public class CharacterDataContainer
    {
        public CharacterData characterData;
        public bool useBossCharacter;
        public Dictionary<string, CharacterData> covenantReplacements = new Dictionary<string, CharacterData>();

        public CharacterData Character => characterData;

        public bool UseBossCharacter => useBossCharacter;
    }

    public class CharacterDataContainerList : Malee.ReorderableArray<CharacterDataContainer>
    {
    }

    public CharacterDataContainerList characterDataContainerList = new CharacterDataContainerList();

    public List<CharacterData> GetCharacters(IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager,
        CharacterData bossCharacter)
    {
        var characters = new List<CharacterData>();
        foreach (CharacterDataContainer container in characterDataContainerList)
        {
            if (container == null)
            {
                continue;
            }
            if (container.UseBossCharacter)
            {
                characters.Add(bossCharacter);
                continue;
            }
            CharacterData character = GetCharacterToSpawnConsideringReplacements(container, covenantStates, saveManager);
            if (character != null)
            {
                characters.Add(character);
            }
        }
        return characters;
    }

    public bool HasBossCharacter()
    {
        foreach (CharacterDataContainer container in characterDataContainerList)
        {
            if (container != null && container.UseBossCharacter)
            {
                return true;
            }
        }
        return false;
    }

    internal void CollectReferencedCharacters(ICollection<CharacterData> collected)
    {
        foreach (CharacterDataContainer container in characterDataContainerList)
        {
            CharacterData character = container?.Character;
            if (character != null && !collected.Contains(character))
            {
                collected.Add(character);
            }
        }
    }

    private CharacterData GetCharacterToSpawnConsideringReplacements(CharacterDataContainer container,
        IReadOnlyList<CovenantState> covenantStates, SaveManager saveManager)
    {
        foreach (CovenantState covenant in covenantStates ?? new CovenantState[0])
        {
            if (covenant?.GetRelicDataID() != null && container.covenantReplacements.TryGetValue(covenant.GetRelicDataID(), out CharacterData replacement))
            {
                return replacement;
            }
        }
        return container.Character;
    }
}
