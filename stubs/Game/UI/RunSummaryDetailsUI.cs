// Stand-in for the game's RunSummaryDetailsUI: the details block of a run summary with its card rows.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class RunSummaryDetailsUI : MonoBehaviour
{
    public RunAggregateData data;
    public CurrencyScoreRow goldScoreRow;
    public TextMeshProUGUI runTypeLabel;
    public GameObject generateChallengeButton;
    public List<CardSummaryItem> cardItems = new List<CardSummaryItem>();
    public List<CardState> cards = new List<CardState>();

    public void Set(RunAggregateData data)
    {
        this.data = data;
        TextMeshProHelper.SetTextSafe(runTypeLabel, data?.GetRunTypeEnum().ToString());
        AddCards(cards);
    }

    public void AddCards(List<CardState> cards)
    {
        for (int i = 0; i < cardItems.Count; i++)
        {
            if (cardItems[i] == null)
            {
                continue;
            }
            if (cards != null && i < cards.Count)
            {
                cardItems[i].Set(new CardSummaryItem.Data { cardState = cards[i] });
            }
            else
            {
                cardItems[i].Clear();
            }
        }
    }
}
