// Stand-in for the game's ShinyShoe.GenericPools: only what the plugin calls, reads by name or patches.
namespace ShinyShoe
{
    public static class GenericPools { }
}
