// Stand-in for the game's RunHistoryEntryUI: one run of the run history list.
using TMPro;
using UnityEngine;

public class RunHistoryEntryUI : MonoBehaviour
{
    public RunAggregateData runData;
    public TextMeshProUGUI runTypeLabel;

    public RunAggregateData GetRunData() => runData;

    public void Set(RunAggregateData runData)
    {
        this.runData = runData;
        TextMeshProHelper.SetTextSafe(runTypeLabel, runData?.GetRunTypeEnum().ToString());
    }
}
