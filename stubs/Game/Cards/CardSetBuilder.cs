// Stand-in for the game's CardSetBuilder: a data asset listing cards to put in a set (e.g. a starter deck).
using System.Collections.Generic;

public class CardSetBuilder : GameData
{
    public List<CardData> cardsToAdd = new List<CardData>();

    public void CollectCards(List<CardData> collectedCards)
    {
        collectedCards.AddRange(cardsToAdd);
    }
}
