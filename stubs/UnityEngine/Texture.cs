// Stand-in for UnityEngine's UnityEngine.Texture: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Texture : Object { }
}
