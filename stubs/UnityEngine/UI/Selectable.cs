// Stand-in for UnityEngine's UnityEngine.UI.Selectable: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Selectable : UnityEngine.MonoBehaviour { }
}
