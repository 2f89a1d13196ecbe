// Stand-in for the game's MonsterManager: creates the player's units in rooms.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MonsterManager
{
    public AllGameManagers allGameManagers;
    public SaveManager saveManager;
    public RoomManager roomManager;
    public List<CharacterState> activeMonsters = new List<CharacterState>();

    public IReadOnlyList<CharacterState> GetCharactersReadOnly() => activeMonsters;

    public IEnumerator CreateMonsterState(CharacterData characterData, CardState spawnerCard, int roomIndex,
        Action<CharacterState> afterCharacterCreated, SpawnMode spawnMode, SpawnPoint spawnPoint,
        CharacterState cloneSource, bool createInPreviewState, List<CardUpgradeState> upgrades, RelicState sourceRelic,
        CharacterState summoner, bool showSpawnEffects, CardState equipmentCard, bool isBossSpawn, CardState playedCard)
    {
        CharacterState state = new GameObject(characterData.name).AddComponent<CharacterState>();
        state.saveManager = saveManager;
        state.spawnerCard = spawnerCard;
        state.isClone = cloneSource != null;
        state.spawnedInPreviewMode = createInPreviewState;
        state.InitialSetup(new CharacterState.CharacterStateSetup
        {
            characterData = characterData,
            characterTeam = Team.Type.Monsters,
            allGameManagers = allGameManagers
        });
        RoomState room = roomManager?.GetRoom(roomIndex);
        if (room != null)
        {
            state.currentRoom = room;
            room.AddCharacter(state);
        }
        activeMonsters.Add(state);
        afterCharacterCreated?.Invoke(state);
        return state.OnSpawn(spawnPoint ?? room?.GetFirstFreeSpawnPoint(Team.Type.Monsters));
    }
}
