// Stand-in for UnityEngine's UnityEngine.EventSystems.IDragHandler: only what the plugin calls, reads by name or patches.
namespace UnityEngine.EventSystems
{
    public interface IDragHandler { }
}
