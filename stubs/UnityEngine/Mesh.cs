// Stand-in for UnityEngine's UnityEngine.Mesh: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Mesh : Object { }
}
