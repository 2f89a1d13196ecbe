// Stand-in for UnityEngine's UnityEngine.Events.UnityAction: only what the plugin calls, reads by name or patches.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
