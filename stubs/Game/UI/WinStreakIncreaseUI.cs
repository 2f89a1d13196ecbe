// Stand-in for the game's WinStreakIncreaseUI: the win-streak change shown on the game-over screen.
using TMPro;
using UnityEngine;

public class WinStreakIncreaseUI : MonoBehaviour
{
    public TMP_Text label;
    public int previousStreak;
    public int newStreak;

    public void Set(int previousStreak, int newStreak)
    {
        this.previousStreak = previousStreak;
        this.newStreak = newStreak;
        if (label != null)
        {
            label.text = newStreak.ToString();
        }
        gameObject.SetActive(true);
    }

    public void Clear()
    {
        previousStreak = 0;
        newStreak = 0;
        if (label != null)
        {
            label.text = string.Empty;
        }
        gameObject.SetActive(false);
    }
}
