// Stand-in for the game's RoomState: one floor of the battle, with its characters and spawn points.
using System.Collections.Generic;
using UnityEngine;

public class RoomState : MonoBehaviour
{
    public int roomIndex;
    public bool roomEnabled = true;
    public bool combatAllowed = true;
    public bool summonBlocked;
    public List<CharacterState> characters = new List<CharacterState>();
    public List<SpawnPoint> spawnPoints = new List<SpawnPoint>();
    public CharacterState trueFinalBoss;
    public bool trueFinalBossIsPrimary;
    public CharacterState trueFinalBossCameraTarget;
    public int heroSpawnPointShift;
    public int monsterSpawnPointShift;

    public int GetRoomIndex() => roomIndex;

    public bool IsRoomEnabled() => roomEnabled;

    public bool GetCombatAllowed() => combatAllowed;

    public bool IsRoomSummonBlocked(RelicManager relicManager) => summonBlocked;

    public void AddCharacter(CharacterState character)
    {
        if (character != null && !characters.Contains(character))
        {
            characters.Add(character);
        }
    }

    public void AddCharactersToList(List<CharacterState> toAppend, Team.Type teamType, bool reverseOrder = false,
        bool includeDead = true)
    {
        var found = new List<CharacterState>();
        foreach (CharacterState character in characters)
        {
            if (character != null && (character.GetTeamType() & teamType) != 0 && (includeDead || character.IsAlive))
            {
                found.Add(character);
            }
        }
        if (reverseOrder)
        {
            found.Reverse();
        }
        toAppend.AddRange(found);
    }

    public void GetCharactersWithStatus(Team.Type teamType, string statusId, out List<CharacterState> matches)
    {
        matches = new List<CharacterState>();
        foreach (CharacterState character in characters)
        {
            if (character != null && (character.GetTeamType() & teamType) != 0 && character.HasStatusEffect(statusId))
            {
                matches.Add(character);
            }
        }
    }

    public int GetRemainingSpawnPointCount(Team.Type teamType)
    {
        int count = 0;
        foreach (SpawnPoint point in spawnPoints)
        {
            if (point != null && (point.team & teamType) != 0 && point.GetCharacterState() == null)
            {
                count++;
            }
        }
        return count;
    }

    public SpawnPoint GetFirstFreeSpawnPoint(Team.Type teamType)
    {
        foreach (SpawnPoint point in spawnPoints)
        {
            if (point != null && (point.team & teamType) != 0 && point.GetCharacterState() == null)
            {
                return point;
            }
        }
        return null;
    }

    public void ShiftSpawnPoints(Team.Type teamType, int delta)
    {
        if ((teamType & Team.Type.Heroes) != 0)
        {
            heroSpawnPointShift += delta;
        }
        if ((teamType & Team.Type.Monsters) != 0)
        {
            monsterSpawnPointShift += delta;
        }
    }

    public void SetTrueFinalBoss(CharacterState boss, bool primary)
    {
        trueFinalBoss = boss;
        trueFinalBossIsPrimary = primary;
        AddCharacter(boss);
    }

    public void UpdateTrueFinalBossCameraInfo(CharacterState boss)
    {
        trueFinalBossCameraTarget = boss;
    }
}
