// Stand-in for the game's RewardScreen: a reward screen that can be skipped.
using UnityEngine;

public class RewardScreen : MonoBehaviour, IScreen
{
    public ScreenManager screenManager;
    public bool skipped;

    public void DoSkip()
    {
        skipped = true;
        ScreenManager.Hide(screenManager, this);
    }

    public void SetScreenActive(bool active)
    {
        if (active)
        {
            skipped = false;
        }
        gameObject.SetActive(active);
    }
}
