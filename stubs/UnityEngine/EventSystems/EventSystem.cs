// Stand-in for UnityEngine's UnityEngine.EventSystems.EventSystem: the input event hub a PointerEventData belongs to.
namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
    }
}
