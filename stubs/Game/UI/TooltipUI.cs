// Stand-in for the game's TooltipUI: a tooltip box showing a title and body.
using TMPro;
using UnityEngine;

public class TooltipUI : MonoBehaviour
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI bodyText;
    public bool isSubtle;

    public void Set(string title, string body, bool isSubtle)
    {
        this.isSubtle = isSubtle;
        TextMeshProHelper.SetTextSafe(titleText, title);
        TextMeshProHelper.SetTextSafe(bodyText, body);
        if (titleText != null)
        {
            titleText.gameObject.SetActive(!string.IsNullOrEmpty(title));
        }
    }
}
