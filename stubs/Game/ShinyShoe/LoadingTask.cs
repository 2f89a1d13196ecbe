// Stand-in for the game's ShinyShoe.Loading.LoadingTask: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Loading
{
    public class LoadingTask { }
}
