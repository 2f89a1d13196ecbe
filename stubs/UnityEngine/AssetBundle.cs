// Stand-in for UnityEngine's UnityEngine.AssetBundle: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class AssetBundle : Object { }
}
