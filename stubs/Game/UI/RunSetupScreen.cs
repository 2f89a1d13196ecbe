// Stand-in for the game's RunSetupScreen: the run setup screen that starts a run from its starting conditions.
using UnityEngine;

public class RunSetupScreen : MonoBehaviour, IScreen
{
    public SaveManager saveManager;
    public GameStateManager gameStateManager;
    public ScreenManager screenManager;
    public WinStreakUI winStreakUI;
    public WinStreakUI trueFinalBossWinStreakUI;
    public GameUISelectableButton backButton;
    public GameUISelectableButton startButton;
    public RunType runType;
    public string sharecode;
    public StartingConditions startingConditions;

    public void Initialize(SaveManager saveManager, GameStateManager gameStateManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.gameStateManager = gameStateManager;
        this.screenManager = screenManager;
        RefreshWinStreak();
    }

    public void RefreshWinStreak()
    {
        if (winStreakUI != null)
        {
            winStreakUI.Refresh(saveManager);
        }
        if (trueFinalBossWinStreakUI != null)
        {
            trueFinalBossWinStreakUI.Refresh(saveManager);
        }
    }

    public bool ApplyScreenInput(CoreInputControlMapping mapping, IGameUIComponent triggeredUI, InputManager.Controls triggeredMappingID)
    {
        if (backButton != null && backButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            SetScreenActive(false);
            if (screenManager != null)
            {
                screenManager.SetScreenActive(ScreenName.MainMenu, true);
            }
            return true;
        }
        if (startButton != null && startButton.TryTrigger(mapping, triggeredUI, triggeredMappingID))
        {
            StartRun();
            return true;
        }
        return false;
    }

    public StartingConditions CreateStartingConditions()
    {
        return startingConditions ?? new StartingConditions();
    }

    public void StartRun()
    {
        StartingConditions conditions = CreateStartingConditions();
        bool isFtue = saveManager != null && !saveManager.GetHasSeenFtueScenario();
        gameStateManager.StartRun(runType, sharecode, conditions, isFtue);
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
