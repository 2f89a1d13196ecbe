// Stand-in for UnityEngine's UnityEngine.GameObject: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class GameObject : Object { }
}
