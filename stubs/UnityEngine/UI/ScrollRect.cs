// Stand-in for UnityEngine's UnityEngine.UI.ScrollRect: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class ScrollRect : UnityEngine.MonoBehaviour { }
}
