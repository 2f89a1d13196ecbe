// Stand-in for UnityEngine's UnityEngine.Canvas: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Canvas : Behaviour { }
}
