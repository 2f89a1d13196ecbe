// Stand-in for UnityEngine's UnityEngine.TextCore.FaceInfo: only what the plugin calls, reads by name or patches.
namespace UnityEngine.TextCore
{
    public struct FaceInfo { }
}
