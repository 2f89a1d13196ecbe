// Stand-in for the game's ShinyShoe.Networking.NetworkErrorInformation: what a failed online request reports; the plugin only receives it.
namespace ShinyShoe.Networking
{
    public class NetworkErrorInformation
    {
    }
}
