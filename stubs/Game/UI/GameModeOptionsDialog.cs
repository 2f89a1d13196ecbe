// Stand-in for the game's GameModeOptionsDialog: the start-run options dialog of the main menu.
using UnityEngine;

public class GameModeOptionsDialog : MonoBehaviour
{
    public bool IsOpen { get; private set; }

    public void Open()
    {
        IsOpen = true;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        IsOpen = false;
        gameObject.SetActive(false);
    }
}
