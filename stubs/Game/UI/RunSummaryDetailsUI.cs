// Stand-in for the game's RunSummaryDetailsUI: only what the plugin calls, reads by name or patches.
public class RunSummaryDetailsUI 
{
    public void Set() { }
}
