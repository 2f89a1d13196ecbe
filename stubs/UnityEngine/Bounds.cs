// Stand-in for UnityEngine's UnityEngine.Bounds: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Bounds { }
}
