// Stand-in for UnityEngine's UnityEngine.Rect: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Rect { }
}
