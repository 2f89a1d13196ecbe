// Stand-in for the game's GameStateManager: starts, continues, moves and leaves runs through the SaveManager.
public class GameStateManager
{
    public enum EndGameReason
    {
        BackToMainMenu,
        Defeat,
        Victory
    }

    public SaveManager saveManager;
    public ScreenManager screenManager;
    public string confirmAbandonRunKey = "ConfirmAbandonRun";
    public string confirmAbandonRunWinStreakKey = "ConfirmAbandonRunWinStreak";

    public RunType? pendingNewRunType;
    public StartingConditions pendingStartingConditions;
    public bool pendingIsFtue;
    public bool inGame;
    public bool gameEnded;
    public EndGameReason? endGameReason;
    public RunType? failedLoadRunType;

    public void StartNewRun(RunType runType)
    {
        saveManager.SetActiveRunType(runType);
        saveManager.SetActiveSharecode("");
        pendingNewRunType = runType;
        screenManager?.ShowScreen(runType == RunType.RunRegion ? ScreenName.ChapterSetup : ScreenName.SetupAdventure, null);
    }

    public void StartRun(RunType runType, string sharecode, StartingConditions startingConditions, bool isFtue)
    {
        saveManager.SetActiveRunType(runType);
        saveManager.SetActiveSharecode(sharecode);
        pendingNewRunType = null;
        pendingStartingConditions = startingConditions;
        pendingIsFtue = isFtue;
        InnerStartNextRun(runType);
    }

    public void InnerStartNextRun(RunType runType)
    {
        bool isFtue = pendingIsFtue;
        if (!saveManager.GetHasSeenFtueScenario())
        {
            isFtue = true;
        }
        saveManager.SetActiveRunType(runType);
        saveManager.CreateNewRunSaveData(runType, pendingStartingConditions, isFtue);
        pendingStartingConditions = null;
        pendingIsFtue = false;
        StartGame();
    }

    public void StartGame()
    {
        SaveData data = saveManager.ActiveSaveData;
        if (data == null)
        {
            return;
        }
        if (!data.IsSetUp())
        {
            saveManager.SetupRun();
            saveManager.Save(true, false);
        }
        inGame = true;
        gameEnded = false;
    }

    public void ContinueRun(RunType runType)
    {
        saveManager.StartLoad(runType, "", success =>
        {
            if (!success)
            {
                OnFailedToLoadSaveGame(runType);
                return;
            }
            saveManager.ContinueRunWithReplay(runType, "", null, false);
            StartGame();
        });
    }

    public void OnFailedToLoadSaveGame(RunType runType)
    {
        failedLoadRunType = runType;
        inGame = false;
    }

    public void MoveRegionRunToRegion(int regionIndex)
    {
        SaveData data = saveManager.ActiveSaveData;
        RunState runState = data?.GetRunState();
        if (runState == null)
        {
            return;
        }
        if (regionIndex < 0)
        {
            runState.SetDistance(System.Math.Max(0, saveManager.GetRunLength() - 1));
            return;
        }
        if (!data.visitedRegions.Contains(regionIndex))
        {
            data.visitedRegions.Add(regionIndex);
        }
        runState.SetDistance(RegionRunSetupHelper.GetRegionStartDistance(regionIndex));
    }

    public void LeaveGame()
    {
        if (saveManager.ActiveSaveData != null)
        {
            saveManager.Save(true, false);
        }
        inGame = false;
    }

    public void EndGame(EndGameReason reason)
    {
        endGameReason = reason;
        inGame = false;
        gameEnded = true;
    }

    public string LocalizeConfirmationMessageWithWinstreak(string key, string winStreakKey)
    {
        WinStreak streak = saveManager.GetWinStreakDataForActiveRunType();
        return streak != null && streak.GetWinStreak() > 0 ? winStreakKey : key;
    }
}
