// Stand-in for UnityEngine's UnityEngine.Debug: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public static class Debug { }
}
