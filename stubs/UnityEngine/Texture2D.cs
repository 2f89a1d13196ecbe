// Stand-in for UnityEngine's UnityEngine.Texture2D: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class Texture2D : Texture { }
}
