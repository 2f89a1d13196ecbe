// Stand-in for the game's MapScreen: only what the plugin calls, reads by name or patches.
public class MapScreen
{
    public enum BranchSelection { }
}
