// Stand-in for UnityEngine's UnityEngine.Events.UnityEvent: only what the plugin calls, reads by name or patches.
namespace UnityEngine.Events
{
    public class UnityEvent { }
}
