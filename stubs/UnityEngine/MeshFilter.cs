// Stand-in for UnityEngine's UnityEngine.MeshFilter: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class MeshFilter : Component { }
}
