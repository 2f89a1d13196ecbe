// Stand-in for UnityEngine's UnityEngine.RenderTexture: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class RenderTexture : Texture { }
}
