// Stand-in for the game's ShinyShoe.Networking.NetworkErrorInformation: only what the plugin calls, reads by name or patches.
namespace ShinyShoe.Networking
{
    public class NetworkErrorInformation { }
}
