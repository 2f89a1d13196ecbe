// Stand-in for UnityEngine's UnityEngine.SpriteMeshType: the mesh a sprite is drawn with.
namespace UnityEngine
{
    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }
}
