// Stand-in for the game's RunSummaryScreen: shows one run's summary details and its challenge button.
using UnityEngine;

public class RunSummaryScreen : MonoBehaviour, IScreen
{
    public class RunSummaryLeaderboardData
    {
    }

    public RunAggregateData runData;
    public RunSummaryLeaderboardData leaderboardData;
    public RunSummaryDetailsUI summaryDetailsUI;
    public GameUISelectableButton createChallengeButton;
    public RunAggregateData challengeRequestedFor;

    public void Setup(RunAggregateData runData, RunSummaryLeaderboardData runSummaryLeaderboardData)
    {
        this.runData = runData;
        leaderboardData = runSummaryLeaderboardData;
        UpdateSummaryDetailsUI();
    }

    public void UpdateSummaryDetailsUI()
    {
        if (summaryDetailsUI != null)
        {
            summaryDetailsUI.Set(runData);
        }
    }

    public void HandleCreateChallengeButton()
    {
        challengeRequestedFor = runData;
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
