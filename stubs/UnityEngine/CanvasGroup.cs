// Stand-in for UnityEngine's UnityEngine.CanvasGroup: a component that the plugin adds; nothing of it is read here.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
    }
}
