// Stand-in for UnityEngine's UnityEngine.EventSystems.IEndDragHandler: only what the plugin calls, reads by name or patches.
namespace UnityEngine.EventSystems
{
    public interface IEndDragHandler { }
}
