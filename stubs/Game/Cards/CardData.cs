// Stand-in for the game's CardData: only what the plugin calls, reads by name or patches.
public class CardData
{
    public enum CostType { }
    public void GetCardArtPrefabVariant() { }
}
