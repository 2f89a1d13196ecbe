// Stand-in for UnityEngine's UnityEngine.RectTransform: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class RectTransform : Transform { }
}
