// Stand-in for the game's HudCountUI: a HUD counter with its count label.
using TMPro;
using UnityEngine;

public class HudCountUI : MonoBehaviour
{
    public TextMeshProUGUI countLabel;
    public int count;

    public void SetCount(int count)
    {
        this.count = count;
        TextMeshProHelper.SetTextSafe(countLabel, count.ToString());
    }
}
