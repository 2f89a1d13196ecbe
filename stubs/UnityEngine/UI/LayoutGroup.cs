// Stand-in for UnityEngine's UnityEngine.UI.LayoutGroup: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class LayoutGroup : UnityEngine.MonoBehaviour { }
}
