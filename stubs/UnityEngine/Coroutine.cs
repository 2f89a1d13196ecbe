// Stand-in for UnityEngine's UnityEngine.Coroutine: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Coroutine { }
}
