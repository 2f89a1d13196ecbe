// Stand-in for UnityEngine's UnityEngine.FilterMode: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public enum FilterMode { }
}
