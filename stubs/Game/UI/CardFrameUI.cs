// Stand-in for the game's CardFrameUI: a card's frame with its unit name label and nameplates.
using TMPro;
using UnityEngine;

public class CardFrameUI : MonoBehaviour
{
    public TextMeshProUGUI nameLabelMonster;
    public Transform nameplatesTransform;

    public void SetName(string name)
    {
        TextMeshProHelper.SetTextSafe(nameLabelMonster, name);
    }
}
