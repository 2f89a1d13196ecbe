// Stand-in for the game's SoulSaviorScreen: the rift station screen.
using UnityEngine;

public class SoulSaviorScreen : MonoBehaviour, IScreen
{
    public SaveManager saveManager;
    public ScreenManager screenManager;

    public void Initialize(SaveManager saveManager, ScreenManager screenManager)
    {
        this.saveManager = saveManager;
        this.screenManager = screenManager;
    }

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
