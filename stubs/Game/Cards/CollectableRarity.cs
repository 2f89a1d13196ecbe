// Stand-in for the game's CollectableRarity: the rarity of cards and relics.
public enum CollectableRarity
{
    Common,
    Rare,
}
