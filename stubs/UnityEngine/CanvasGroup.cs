// Stand-in for UnityEngine's UnityEngine.CanvasGroup: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class CanvasGroup : Behaviour { }
}
