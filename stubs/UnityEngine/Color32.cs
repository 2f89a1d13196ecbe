// Stand-in for UnityEngine's UnityEngine.Color32: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Color32 { }
}
