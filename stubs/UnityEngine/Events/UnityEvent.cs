// Stand-in for UnityEngine's UnityEngine.Events.UnityEvent: listeners added at run time, called in order by Invoke.
namespace UnityEngine.Events
{
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Calls.Add(call);

        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);

        public void Invoke()
        {
            foreach (UnityAction call in m_Calls.ToArray()) call();
        }
    }
}
