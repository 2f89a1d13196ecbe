// Stand-in for UnityEngine's UnityEngine.Object: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Object { }
}
