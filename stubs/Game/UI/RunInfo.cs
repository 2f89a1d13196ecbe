// Stand-in for the game's RunInfo: the run information panel with its run type label.
using TMPro;
using UnityEngine;

public class RunInfo : MonoBehaviour
{
    public SaveManager saveManager;
    public TMP_Text runTypeLabel;

    public void Initialize(SaveManager saveManager)
    {
        this.saveManager = saveManager;
        TextMeshProHelper.SetTextSafe(runTypeLabel, saveManager?.GetRunType().ToString());
    }
}
