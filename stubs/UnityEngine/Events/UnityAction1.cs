// Stand-in for UnityEngine's UnityEngine.Events.UnityAction<T0>: the listener delegate of UnityEvent<T0>.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}
