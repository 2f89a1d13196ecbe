// Stand-in for the game's CardUpgradeMaskData: a filter saying which cards an upgrade may go on.
using System.Collections.Generic;
using UnityEngine;

public class CardUpgradeMaskData : ScriptableObject
{
    public CardType cardType = CardType.Any;
    public List<string> excludedCardTraits = new List<string>();
    public List<string> requiredSubtypes = new List<string>();

    public bool FilterCard<T>(T card, RelicManager relicManager)
    {
        if (!(card is CardState cardState))
        {
            return true;
        }
        if (cardType != CardType.Any && cardState.GetCardType() != cardType)
        {
            return false;
        }
        foreach (CardTraitData trait in cardState.GetTraits())
        {
            if (excludedCardTraits.Contains(trait.GetTraitStateName()))
            {
                return false;
            }
        }
        if (requiredSubtypes.Count > 0)
        {
            List<SubtypeData> subtypes = cardState.GetSpawnCharacterData()?.GetSubtypes();
            if (subtypes == null)
            {
                return false;
            }
            foreach (string key in requiredSubtypes)
            {
                if (!subtypes.Exists(subtype => subtype.Key == key))
                {
                    return false;
                }
            }
        }
        return true;
    }
}
