// Stand-in for UnityEngine's UnityEngine.UI.LayoutRebuilder: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public static class LayoutRebuilder { }
}
