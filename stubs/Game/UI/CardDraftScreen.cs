// Stand-in for the game's CardDraftScreen: offers cards to draft and reports the chosen one.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CardDraftScreen : MonoBehaviour, IScreen
{
    public ScreenManager screenManager;
    public List<CardState> draftCards = new List<CardState>();
    public Action<CardState> cardChosenCallback;

    public void Setup(List<CardState> draftCards, Action<CardState> cardChosenCallback)
    {
        this.draftCards = draftCards ?? new List<CardState>();
        this.cardChosenCallback = cardChosenCallback;
    }

    public void ChooseCard(int index)
    {
        if (index < 0 || index >= draftCards.Count)
        {
            return;
        }
        cardChosenCallback?.Invoke(draftCards[index]);
        Close();
    }

    public void Close() => ScreenManager.Hide(screenManager, this);

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
