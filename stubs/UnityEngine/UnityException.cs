// Stand-in for UnityEngine's UnityEngine.UnityException: the engine's own error type.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
