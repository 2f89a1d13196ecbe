// Stand-in for UnityEngine's UnityEngine.SceneManagement.Scene: named by the plugin (namespace import), no member used.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }
}
