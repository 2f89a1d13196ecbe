// Stand-in for the game's RegionRunSetupHelper: only what the plugin calls, reads by name or patches.
public class RegionRunSetupHelper 
{
    public void DistributeNodes() { }
}
