// Stand-in for UnityEngine's UnityEngine.WaitUntil: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class WaitUntil { }
}
