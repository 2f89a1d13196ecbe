// Stand-in for UnityEngine's UnityEngine.Events.UnityEventBase: the listener list shared by the UnityEvent types.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public abstract class UnityEventBase
    {
        internal List<Delegate> m_Calls = new List<Delegate>();

        internal UnityEventBase Copy()
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.m_Calls = new List<Delegate>(m_Calls);
            return copy;
        }
    }
}
