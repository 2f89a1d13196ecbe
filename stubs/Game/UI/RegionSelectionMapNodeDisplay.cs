// Stand-in for the game's RegionSelectionMapNodeDisplay: only what the plugin calls, reads by name or patches.
public class RegionSelectionMapNodeDisplay 
{
    public void Setup() { }
}
