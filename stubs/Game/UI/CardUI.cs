// Stand-in for the game's CardUI: shows one card's state and statistics on its frame, pooled when unused.
using UnityEngine;

public class CardUI : MonoBehaviour
{
    public CardState cardState;
    public CardManager cardManager;
    public CardStatistics currentCardStats;
    public CardFrameUI _cardFrame;
    public GameObject _bannerRoot;
    public bool inPool;
    public bool activeInDeckScreen = true;

    public CardState GetCardState() => cardState;

    public bool IsInPool() => inPool;

    public void SetInPool(bool set)
    {
        inPool = set;
        if (set)
        {
            cardState = null;
        }
        gameObject.SetActive(!set);
    }

    public void SetCardActiveInDeckScreen(bool active)
    {
        activeInDeckScreen = active;
        gameObject.SetActive(active);
    }

    public void UpdateTextContent(CardState cardState, CardStatistics cardStatistics, bool forceRefresh)
    {
        this.cardState = cardState;
        currentCardStats = cardStatistics;
        if (_cardFrame != null)
        {
            _cardFrame.SetName(cardState?.GetTitle());
        }
        UpdateBannerRoot(cardState);
    }

    public void UpdateBannerRoot(CardState cardState)
    {
        if (_bannerRoot != null)
        {
            _bannerRoot.SetActive(cardState != null && cardManager != null && cardManager.IsBannerCard(cardState));
        }
    }
}
