// Stand-in for the game's HeroManager: the enemy side's spawn pattern, waves and live units.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// DoSpawning takes the spawn pattern's group for the current phase, advances the phase even when
/// no group is found, and creates each listed character; DoTrueFinalBossSpawning creates the
/// characters of each in-range queued boss index, marking each, then empties the queue. Each
/// created unit joins activeHeroes and, when room 0 exists, that room at its first free hero spawn
/// point. PerformBossAction, the relentless action and PreCombat only record calls.
/// </summary>
public class HeroManager
{
    public AllGameManagers allGameManagers;
    public SaveManager saveManager;
    public CombatManager combatManager;
    public RoomManager roomManager;
    public MessageUI messageUI;
    public SpawnPatternData spawnPattern;
    public int spawnPatternPhase;
    public CharacterData bossCharacter;
    public List<CharacterState> activeHeroes = new List<CharacterState>();
    public List<int> queuedTrueFinalBosses = new List<int>();
    public CharacterState outerTrainBoss;
    public bool hasHellforgedBoss;
    public RelicData[] heroBlessings = new RelicData[0];
    public List<CombatManager.Phase> bossActionPhases = new List<CombatManager.Phase>();
    public int relentlessActions;
    public int preCombatCount;

    public IReadOnlyList<CharacterState> GetCharactersReadOnly() => activeHeroes;

    public CharacterState GetOuterTrainBossCharacter() => outerTrainBoss;

    public void SetSpawnPattern(SpawnPatternData setSpawnPattern)
    {
        spawnPattern = setSpawnPattern;
        spawnPatternPhase = 0;
    }

    public void SetHeroBlessings(RelicData[] relicData)
    {
        heroBlessings = relicData ?? new RelicData[0];
    }

    public IEnumerator DoSpawning()
    {
        SpawnGroupData group = spawnPattern?.GetGroup(saveManager, spawnPatternPhase);
        spawnPatternPhase++;
        if (group != null)
        {
            foreach (CharacterData character in group.GetCharacters(saveManager?.GetCovenants(), saveManager, bossCharacter))
            {
                if (character != null)
                {
                    CreateHeroState(character, (state, _) => AddToRoom(state), false, false, null);
                }
            }
        }
        return Completed();
    }

    public IEnumerator DoTrueFinalBossSpawning(BalanceData.TimingData timingData)
    {
        List<SpawnPatternData.TrueFinalBoss> bosses = spawnPattern?.GetTrueFinalBosses();
        foreach (int index in queuedTrueFinalBosses)
        {
            if (bosses == null || index < 0 || index >= bosses.Count)
            {
                continue;
            }
            foreach (CharacterData character in bosses[index].characters)
            {
                if (character != null)
                {
                    CreateHeroState(character, (state, _) =>
                    {
                        state.MarkTrueFinalBoss();
                        AddToRoom(state);
                    }, false, true, null);
                }
            }
        }
        queuedTrueFinalBosses.Clear();
        return Completed();
    }

    public IEnumerator CreateHeroState(CharacterData characterData,
        Action<CharacterState, CharacterData> afterCharacterCreated, bool createInPreviewState, bool isBossSpawn,
        CharacterData sourceCharacterData)
    {
        CharacterState state = new GameObject(characterData.name).AddComponent<CharacterState>();
        state.saveManager = saveManager;
        state.sourceCharacterData = sourceCharacterData ?? characterData;
        state.spawnedInPreviewMode = createInPreviewState;
        state.InitialSetup(new CharacterState.CharacterStateSetup
        {
            characterData = characterData,
            characterTeam = Team.Type.Heroes,
            allGameManagers = allGameManagers
        });
        afterCharacterCreated?.Invoke(state, characterData);
        return Completed();
    }

    public IEnumerator PreCombat()
    {
        preCombatCount++;
        return Completed();
    }

    public IEnumerator PerformBossAction(BalanceData.TimingData timingData, RoomUI roomUI, CombatManager.Phase phase)
    {
        bossActionPhases.Add(phase);
        return Completed();
    }

    public IEnumerator PerformHellforgedBossRelentlessAction(BalanceData.TimingData timingData, RoomUI roomUI,
        bool playEffects)
    {
        relentlessActions++;
        return Completed();
    }

    public IEnumerator PostAscensionCharacterTriggers()
    {
        return Completed();
    }

    private void AddToRoom(CharacterState state)
    {
        activeHeroes.Add(state);
        RoomState room = roomManager?.GetRoom(0);
        if (room != null)
        {
            state.currentRoom = room;
            room.AddCharacter(state);
            state.OnSpawn(room.GetFirstFreeSpawnPoint(Team.Type.Heroes));
        }
        else
        {
            state.OnSpawn(null);
        }
    }

    private static IEnumerator Completed()
    {
        yield break;
    }
}
