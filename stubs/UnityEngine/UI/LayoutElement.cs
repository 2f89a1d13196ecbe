// Stand-in for UnityEngine's UnityEngine.UI.LayoutElement: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class LayoutElement : UnityEngine.MonoBehaviour { }
}
