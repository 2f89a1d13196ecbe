// Stand-in for the game's MapNodeUI: only what the plugin calls, reads by name or patches.
public class MapNodeUI
{
    public class RefreshStateData { }
    public void RefreshState() { }
    public void SetVisited() { }
}
