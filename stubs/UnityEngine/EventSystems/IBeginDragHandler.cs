// Stand-in for UnityEngine's UnityEngine.EventSystems.IBeginDragHandler: only what the plugin calls, reads by name or patches.
namespace UnityEngine.EventSystems
{
    public interface IBeginDragHandler { }
}
