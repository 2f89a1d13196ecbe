// Stand-in for the game's MainMenuButton: a main-menu entry with a label and a selectable button.
using TMPro;
using UnityEngine;

public class MainMenuButton : MonoBehaviour
{
    public TextMeshProUGUI label;

    public GameUISelectableButton Button => GetComponentInChildren<GameUISelectableButton>(true);

    public void ResetButton()
    {
        GameUISelectableButton button = Button;
        if (button != null)
        {
            button.SetSelectionState(false, false, false);
        }
    }
}
