// Stand-in for UnityEngine's UnityEngine.UI.Navigation: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public struct Navigation { }
}
