// Stand-in for UnityEngine's UnityEngine.SceneManagement.SceneManager: named by the plugin (namespace import), no member used.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
