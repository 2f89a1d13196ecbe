// Stand-in for UnityEngine's UnityEngine.MonoBehaviour: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour { }
}
