// Stand-in for the game's ShinyShoe.Logging.Log: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Logging
{
    public static class Log { }
}
