// Stand-in for the game's ShinyShoe.AppManager: only what the plugin calls, reads by name or patches.
namespace ShinyShoe
{
    public class AppManager { }
}
