// Stand-in for UnityEngine's UnityEngine.EventSystems.PointerEventData: a pointer event's screen position and camera.
namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }

        public Camera pressEventCamera { get; internal set; }
    }
}
