// Stand-in for the game's EnhancerData: a card upgrade sold as a relic-like item.
public class EnhancerData : RelicData
{
    public CollectableRarity rarity;
    public int numCardsToShowInUpgradeScreen;
    public ClassData linkedClass;

    public CollectableRarity GetRarity() => rarity;
    public ClassData GetLinkedClass() => linkedClass;
}
