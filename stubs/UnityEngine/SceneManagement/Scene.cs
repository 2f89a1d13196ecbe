// Stand-in for UnityEngine's UnityEngine.SceneManagement.Scene: only what the plugin calls, reads by name or patches.
namespace UnityEngine.SceneManagement
{
    public struct Scene { }
}
