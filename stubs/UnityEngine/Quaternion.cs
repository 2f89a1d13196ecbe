// Stand-in for UnityEngine's UnityEngine.Quaternion: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public struct Quaternion { }
}
