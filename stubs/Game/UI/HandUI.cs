// Stand-in for the game's HandUI: the hand display; runs a hand selection and its completion callbacks.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class HandUI : MonoBehaviour
{
    public CardManager cardManager;
    public CardSelectionBehaviour selectionBehaviour;
    public HandSelectionUI.Params currentSelection;
    public bool selectionOpen;
    public List<Action> handSelectionCompletedCallbacks = new List<Action>();

    public CardSelectionBehaviour GetSelectionBehaviour() => selectionBehaviour;

    public void ShowHandSelection(HandSelectionUI.Params parameters)
    {
        currentSelection = parameters;
        selectionOpen = true;
    }

    public void AddHandSelectionOnCompletedCallback(Action callback)
    {
        if (callback != null)
        {
            handSelectionCompletedCallbacks.Add(callback);
        }
    }

    public IEnumerator ChooseCard(CardState card)
    {
        HandSelectionUI.Params parameters = currentSelection;
        CompleteHandSelection();
        if (parameters?.cardChosenCallback != null)
        {
            yield return parameters.cardChosenCallback(card, cardManager);
        }
    }

    private void CompleteHandSelection()
    {
        selectionOpen = false;
        currentSelection = null;
        List<Action> callbacks = new List<Action>(handSelectionCompletedCallbacks);
        handSelectionCompletedCallbacks.Clear();
        foreach (Action callback in callbacks)
        {
            callback();
        }
    }
}
