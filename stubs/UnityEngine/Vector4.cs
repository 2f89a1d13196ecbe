// Stand-in for UnityEngine's UnityEngine.Vector4: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Vector4 { }
}
