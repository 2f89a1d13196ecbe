// Stand-in for UnityEngine's UnityEngine.WaitForSeconds: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class WaitForSeconds { }
}
