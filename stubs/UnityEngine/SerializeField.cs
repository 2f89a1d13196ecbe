// Stand-in for UnityEngine's UnityEngine.SerializeField: marks a non-public field as serialized (JsonUtility honours it).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
