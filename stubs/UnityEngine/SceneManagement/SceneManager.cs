// Stand-in for UnityEngine's UnityEngine.SceneManagement.SceneManager: only what the plugin calls, reads by name or patches.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
