// Stand-in for the game's HandSelectionUI: the parameters and callbacks of choosing a card from the hand.
using System;
using System.Collections;
using UnityEngine;

public class HandSelectionUI : MonoBehaviour
{
    public delegate IEnumerator CardStateChosenDelegate(CardState card, CardManager cardManager);

    public delegate IEnumerator CancelledDelegate(CardManager cardManager);

    public class Params
    {
        public CardStateChosenDelegate cardChosenCallback;
        public CancelledDelegate cancelledCallback;
        public Func<CardState, bool> filterCallback;
        public bool allowShowCancel;
        public string overrideCancelKey;
    }
}
