// Stand-in for UnityEngine's UnityEngine.UI.Mask: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Mask : UnityEngine.MonoBehaviour { }
}
