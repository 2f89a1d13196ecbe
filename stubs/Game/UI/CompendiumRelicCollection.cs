// Stand-in for the game's CompendiumRelicCollection: only what the plugin calls, reads by name or patches.
public class CompendiumRelicCollection
{
    public class Data { }
    public void Set() { }
}
