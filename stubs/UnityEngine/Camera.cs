// Stand-in for UnityEngine's UnityEngine.Camera: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Camera : Behaviour { }
}
