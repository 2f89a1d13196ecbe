// Stand-in for the game's RunHistoryUI: the run history library, opening a run's summary.
using UnityEngine;

public class RunHistoryUI : MonoBehaviour
{
    public SaveManager saveManager;
    public ScreenManager screenManager;

    public void Initialize(SaveManager saveManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
    }

    public void ShowRunSummary(RunAggregateData runData)
    {
        screenManager.ShowScreen(ScreenName.RunSummaryScreen, screen => (screen as RunSummaryScreen)?.Setup(runData, null));
    }
}
