// Stand-in for UnityEngine's UnityEngine.Transform: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Transform : Component { }
}
