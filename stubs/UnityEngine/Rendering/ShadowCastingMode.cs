// Stand-in for UnityEngine's UnityEngine.Rendering.ShadowCastingMode: only what the plugin calls, reads by name or patches.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { }
}
