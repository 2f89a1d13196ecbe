// Stand-in for UnityEngine's UnityEngine.TextureWrapMode: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public enum TextureWrapMode { }
}
