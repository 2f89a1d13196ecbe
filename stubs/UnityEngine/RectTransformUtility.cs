// Stand-in for UnityEngine's UnityEngine.RectTransformUtility: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public static class RectTransformUtility { }
}
