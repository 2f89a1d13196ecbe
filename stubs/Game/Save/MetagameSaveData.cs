// Stand-in for the game's MetagameSaveData: progress kept across runs (win streaks, class levels, unlocks, tutorial seen).
using System;
using System.Collections.Generic;
using System.Linq;

[Serializable]
public class MetagameSaveData
{
    public bool hasSeenFtueScenario;
    public bool trueFinalBossUnlocked;
    public WinStreak winStreak = new WinStreak();
    public WinStreak soulSaviorWinStreak = new WinStreak();
    public WinStreak trueFinalBossMaxAscensionRandomWinStreak = new WinStreak();
    public List<StartingConditions.ClassLevelInfo> classLevels = new List<StartingConditions.ClassLevelInfo>();
    public List<string> lockedItemIds = new List<string>();
    [NonSerialized]
    private SaveManager saveManager;

    public void Init(SaveManager manager) => saveManager = manager;

    public SaveManager GetSaveManager() => saveManager;

    public WinStreak GetWinStreak(bool isSoulSavior) => isSoulSavior ? soulSaviorWinStreak : winStreak;

    public void TrackClassVictory_IncreaseWinStreak(bool isSoulSavior) => GetWinStreak(isSoulSavior).Increase();

    public void ResetWinStreak(bool isSoulSavior) => GetWinStreak(isSoulSavior).Reset();

    public void TrackTrueFinalBossMaxAscensionRandomVictory_IncreaseWinStreak() =>
        trueFinalBossMaxAscensionRandomWinStreak.Increase();

    public void ResetWinStreakForTrueFinalBossMaxAscensionRandom() =>
        trueFinalBossMaxAscensionRandomWinStreak.Reset();

    public bool IsItemUnlocked(string itemId) => !lockedItemIds.Contains(itemId);

    public StartingConditions.ClassLevelsAndUnlocks CreateClassLevelsAndUnlocks() =>
        new StartingConditions.ClassLevelsAndUnlocks(
            classLevels.Select(row => new StartingConditions.ClassLevelInfo(row.classId, row.level)).ToArray(),
            trueFinalBossUnlocked);
}
