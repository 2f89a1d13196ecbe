// Stand-in for the game's ShinyShoe.DLC: only what the plugin calls, reads by name or patches.
namespace ShinyShoe
{
    public enum DLC { }
}
