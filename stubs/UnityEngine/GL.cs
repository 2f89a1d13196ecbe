// Stand-in for UnityEngine's UnityEngine.GL: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public static class GL { }
}
