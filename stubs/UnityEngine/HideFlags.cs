// Stand-in for UnityEngine's UnityEngine.HideFlags: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public enum HideFlags { }
}
