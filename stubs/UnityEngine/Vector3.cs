// Stand-in for UnityEngine's UnityEngine.Vector3: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Vector3 { }
}
