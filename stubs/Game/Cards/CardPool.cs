// Stand-in for the game's CardPool: a list of cards to draw from.
using System.Collections.Generic;

public class CardPool : GameData
{
    public List<CardData> cardDataList = new List<CardData>();

    public int GetNumCards() => cardDataList.Count;

    public CardData GetCardAtIndex(int index) => cardDataList[index];
}
