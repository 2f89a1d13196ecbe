// Stand-in for UnityEngine's UnityEngine.SpriteMeshType: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public enum SpriteMeshType { }
}
