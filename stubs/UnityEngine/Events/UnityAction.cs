// Stand-in for UnityEngine's UnityEngine.Events.UnityAction: the listener delegate of UnityEvent.
namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
