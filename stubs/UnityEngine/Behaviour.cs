// Stand-in for UnityEngine's UnityEngine.Behaviour: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Behaviour : Component { }
}
