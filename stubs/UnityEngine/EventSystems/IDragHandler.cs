// Stand-in for UnityEngine's UnityEngine.EventSystems.IDragHandler: a component receiving the OnDrag drag event.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
