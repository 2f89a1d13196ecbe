// Stand-in for UnityEngine's UnityEngine.EventSystems.IBeginDragHandler: a component receiving the OnBeginDrag drag event.
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler
    {
        void OnBeginDrag(PointerEventData eventData);
    }
}
