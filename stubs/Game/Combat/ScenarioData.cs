// Stand-in for the game's ScenarioData: one battle's data asset; its getters return its fields.
using System.Collections.Generic;

public class ScenarioData : GameData
{
    public SpawnPatternData spawnPattern;
    public string battleNameKey = "";
    public string battleDescriptionKey = "";
    public List<CharacterData> displayedEnemies = new List<CharacterData>();
    public string bossSpawnSFXCue = "";
    public string battleTrackNameData = "";
    public ScenarioDifficulty difficulty;
    public RelicData[] enemyRelicData = new RelicData[0];
    public RelicData titanTrialSin;
    public TrialDataList trialDataList;

    public string GetBattleName() => battleNameKey.Localize();

    public SpawnPatternData GetSpawnPattern() => spawnPattern;

    public string GetBattleTrackNameData() => battleTrackNameData;

    public ScenarioDifficulty GetDifficulty() => difficulty;

    public RelicData[] GetEnemyRelicData() => enemyRelicData;

    public RelicData GetTitanTrialSin() => titanTrialSin;

    public TrialDataList GetTrialDataList() => trialDataList;
}
