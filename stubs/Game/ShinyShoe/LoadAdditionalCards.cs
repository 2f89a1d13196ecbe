// Stand-in for the game's LoadAdditionalCards: a loading task for extra cards' assets; there are no assets to load here, so it records the cards and runs its callback.
using System;
using System.Collections.Generic;

public class LoadAdditionalCards : ShinyShoe.Loading.LoadingTask
{
    public List<CardData> cards;
    private readonly Action onComplete;

    public LoadAdditionalCards(List<CardData> cards, bool loadCharacters, ShinyShoe.Loading.LoadingScreen.DisplayStyle displayStyle,
        Action onComplete) : base(displayStyle)
    {
        this.cards = cards;
        this.onComplete = onComplete;
    }

    protected internal override bool Step()
    {
        onComplete?.Invoke();
        return true;
    }
}
