// Stand-in for UnityEngine's UnityEngine.Resources: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public static class Resources { }
}
