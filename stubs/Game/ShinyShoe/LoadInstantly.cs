// Stand-in for the game's ShinyShoe.Loading.LoadInstantly: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Loading
{
    public class LoadInstantly : LoadingTask { }
}
