// Stand-in for UnityEngine's UnityEngine.Random: named by the plugin (as an alias) but no member is used.
namespace UnityEngine
{
    public static class Random
    {
    }
}
