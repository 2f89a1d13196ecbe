// Stand-in for the game's RunAggregateData: the summary of a finished or abandoned run kept in run history.
using System;
using System.Collections.Generic;

[Serializable]
public class RunAggregateData
{
    public string id;
    public RunType runType;
    public string challengeId;
    public string platformUserId;
    public bool victory;
    public int numBattlesWon;
    public int score;
    public StartingConditions startingConditions = new StartingConditions();
    public List<string> souls = new List<string>();
    public BuildVersion buildVersion;

    public void ResetData(SaveData saveData, bool isVictory)
    {
        id = saveData?.GetID();
        runType = saveData?.GetRunTypeEnum() ?? default;
        challengeId = "";
        victory = isVictory;
        numBattlesWon = saveData?.GetNumBattlesWon() ?? 0;
        score = saveData?.GetScore(false) ?? 0;
        startingConditions = saveData?.GetStartingConditionsCopy() ?? new StartingConditions();
        souls = saveData == null ? new List<string>() : new List<string>(saveData.souls);
        buildVersion = ShinyShoe.AppManager.BuildVersion;
    }

    public string GetID() => id;

    public RunType GetRunTypeEnum() => runType;

    public string GetChallengeId() => challengeId;

    public void SetChallengeId(string newChallengeId) => challengeId = newChallengeId;

    public string GetPlatformUserId() => platformUserId;

    public bool GetVictory() => victory;

    public int GetNumBattlesWon() => numBattlesWon;

    public int GetScore() => score;

    public List<string> GetSouls() => souls;

    public StartingConditions GetStartingConditionsCopy() => startingConditions?.Copy();

    public BuildVersion GetBuildVersion() => buildVersion;
}
