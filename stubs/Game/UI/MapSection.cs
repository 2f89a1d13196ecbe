// Stand-in for the game's MapSection: only what the plugin calls, reads by name or patches.
public class MapSection
{
    public class NodeDataAtLocation { }
    public void GetMapNodeDataForBranch() { }
    public void Initialize() { }
}
