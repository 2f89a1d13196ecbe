// Stand-in for UnityEngine's UnityEngine.TextureFormat: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public enum TextureFormat { }
}
