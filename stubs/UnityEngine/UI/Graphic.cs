// Stand-in for UnityEngine's UnityEngine.UI.Graphic: only what the plugin calls, reads by name or patches.
namespace UnityEngine.UI
{
    public class Graphic : UnityEngine.MonoBehaviour { }
}
