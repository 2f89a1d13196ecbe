// Stand-in for the game's CardDraftScreen: the cards offered to draft, and the callback for the chosen one.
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


    public void Close() => ScreenManager.Hide(screenManager, this);

    public void SetScreenActive(bool active)
    {
        gameObject.SetActive(active);
    }
}
