// Stand-in for the game's ICoreGameManagers: the managers a card or relic effect reaches during a run.
public interface ICoreGameManagers
{
    SaveManager GetSaveManager();
    AllGameData GetAllGameData();
    RelicManager GetRelicManager();
    RoomManager GetRoomManager();
    CombatManager GetCombatManager();
    StatusEffectManager GetStatusEffectManager();
    CardManager GetCardManager();
    MonsterManager GetMonsterManager();
    HeroManager GetHeroManager();
}
