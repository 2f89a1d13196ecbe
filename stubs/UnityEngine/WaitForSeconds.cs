// Stand-in for UnityEngine's UnityEngine.WaitForSeconds: a coroutine wait that ends once Time.time has moved on by the given seconds.
namespace UnityEngine
{
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }
}
