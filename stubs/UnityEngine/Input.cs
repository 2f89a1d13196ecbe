// Stand-in for UnityEngine's UnityEngine.Input: named by the plugin, no member used (there is no input).
namespace UnityEngine
{
    public static class Input
    {
    }
}
