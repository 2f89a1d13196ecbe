// Stand-in for the game's WinStreakUI: a win-streak display on the setup screens; Refresh(null) blanks it.
using TMPro;
using UnityEngine;

public class WinStreakUI : MonoBehaviour
{
    public TMP_Text label;
    public SaveManager saveManager;

    public void Refresh(SaveManager saveManager)
    {
        this.saveManager = saveManager;
        if (label != null && saveManager == null)
        {
            label.text = string.Empty;
        }
        gameObject.SetActive(saveManager != null);
    }
}
