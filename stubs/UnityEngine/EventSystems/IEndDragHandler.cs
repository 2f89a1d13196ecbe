// Stand-in for UnityEngine's UnityEngine.EventSystems.IEndDragHandler: a component receiving the OnEndDrag drag event.
namespace UnityEngine.EventSystems
{
    public interface IEndDragHandler
    {
        void OnEndDrag(PointerEventData eventData);
    }
}
