// Stand-in for UnityEngine's UnityEngine.SpriteRenderer: only what the plugin calls, reads by name or patches.
namespace UnityEngine
{
    public class SpriteRenderer : Renderer { }
}
