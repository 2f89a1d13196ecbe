// Stand-in for UnityEngine's UnityEngine.Mesh: a placeholder with bounds.
namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }
}
