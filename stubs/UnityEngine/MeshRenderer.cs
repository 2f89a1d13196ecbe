// Stand-in for UnityEngine's UnityEngine.MeshRenderer: a Renderer for a MeshFilter's mesh.
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
