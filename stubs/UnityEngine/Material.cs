// Stand-in for UnityEngine's UnityEngine.Material: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Material : Object { }
}
