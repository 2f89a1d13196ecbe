// Stand-in for UnityEngine's UnityEngine.MaterialPropertyBlock: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class MaterialPropertyBlock { }
}
