// Stand-in for UnityEngine's UnityEngine.Renderer: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Renderer : Component { }
}
