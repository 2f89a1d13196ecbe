// Stand-in for the game's ShinyShoe.CameraControls: only what the plugin calls, reads by name or patches.
namespace ShinyShoe
{
    public class CameraControls { }
}
