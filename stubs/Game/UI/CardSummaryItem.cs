// Stand-in for the game's CardSummaryItem: one card row of a run summary.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CardSummaryItem : MonoBehaviour
{
    public class Data
    {
        public CardState cardState;
    }

    public LayoutGroup cardItemLayout;
    public TextMeshProUGUI nameLabel;
    public Data data;

    public void Set(Data data)
    {
        this.data = data;
        TextMeshProHelper.SetTextSafe(nameLabel, data?.cardState?.GetTitle());
        gameObject.SetActive(true);
    }

    public void Clear()
    {
        data = null;
        TextMeshProHelper.SetTextSafe(nameLabel, string.Empty);
    }
}
