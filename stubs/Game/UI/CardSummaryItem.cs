// Stand-in for the game's CardSummaryItem: only what the plugin calls, reads by name or patches.
public class CardSummaryItem
{
    public class Data { }
    public void Clear() { }
    public void Set() { }
}
