// Stand-in for UnityEngine's UnityEngine.ScriptableObject: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class ScriptableObject : Object { }
}
