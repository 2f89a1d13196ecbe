// Stand-in for the game's HudCountUI: a HUD counter with its count label.
using TMPro;
using UnityEngine;

public class HudCountUI : MonoBehaviour
{
    public TextMeshProUGUI countLabel;
}
