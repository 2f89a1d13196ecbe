// Stand-in for the game's GameOverScreen: shows a finished run's result and opens its summary.
using TMPro;
using UnityEngine;

public class GameOverScreen : MonoBehaviour, IScreen
{
    public SaveManager saveManager;
    public ScreenManager screenManager;
    public RunAggregateData currentRunData;
    public WinStreakIncreaseUI winStreakUI;
    public WinStreakIncreaseUI trueFinalBossWinStreakUI;
    public TextMeshProUGUI titleLabel;
    public GameObject victoryHeader;
    public GameObject defeatHeader;
    public GameOverAnimatedUI goldAnimatedUI;
    public GoldScoreModifierDisplay goldUI;

    public void Initialize(SaveManager saveManager, ScreenManager screenManager, RunAggregateData currentRunData)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
        this.currentRunData = currentRunData;
        bool victory = currentRunData != null && currentRunData.GetVictory();
        if (victoryHeader != null)
        {
            victoryHeader.SetActive(victory);
        }
        if (defeatHeader != null)
        {
            defeatHeader.SetActive(!victory);
        }
    }

    public void ShowRunSummary()
    {
        RunAggregateData runData = currentRunData;
        screenManager.ShowScreen(ScreenName.RunSummaryScreen, screen => (screen as RunSummaryScreen)?.Setup(runData, null));
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
