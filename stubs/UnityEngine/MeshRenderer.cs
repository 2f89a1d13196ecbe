// Stand-in for UnityEngine's UnityEngine.MeshRenderer: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class MeshRenderer : Renderer { }
}
