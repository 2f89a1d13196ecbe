// Stand-in for the game's ClassData: a clan, with its title, icon, required DLC and champion cards.
using System.Collections.Generic;
using ShinyShoe;
using UnityEngine;

public class ClassData : GameData
{
    public string title;
    public Sprite icon;
    public DLC requiredDlc;
    public List<CardData> championCards = new List<CardData>();

    public string GetTitle() => title;

    public Sprite GetIcon() => icon;

    public DLC GetRequiredDlc() => requiredDlc;

    public List<CardData> GetAllChampionCards() => championCards;

    public CardData GetChampionCard(int index) =>
        index >= 0 && index < championCards.Count ? championCards[index] : null;
}
