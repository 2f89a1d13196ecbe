// Stand-in for UnityEngine's UnityEngine.EventSystems.PointerEventData: only what the plugin calls, reads by name or patches.
namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
}
