// Stand-in for UnityEngine's UnityEngine.UI.RectMask2D: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class RectMask2D : UnityEngine.MonoBehaviour { }
}
