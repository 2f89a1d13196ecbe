// Stand-in for UnityEngine's UnityEngine.Component: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Component : Object { }
}
