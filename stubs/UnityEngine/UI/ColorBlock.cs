// Stand-in for UnityEngine's UnityEngine.UI.ColorBlock: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public struct ColorBlock { }
}
