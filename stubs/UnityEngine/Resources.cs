// Stand-in for UnityEngine's UnityEngine.Resources: FindObjectsOfTypeAll searches every live object, active or not.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveObjects().OfType<T>().ToArray();
    }
}
