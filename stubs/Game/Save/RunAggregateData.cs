// Stand-in for the game's RunAggregateData: only what the plugin calls, reads by name or patches.
public class RunAggregateData 
{
    public void ResetData() { }
}
