// Stand-in for UnityEngine's UnityEngine.Sprite: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Sprite : Object { }
}
