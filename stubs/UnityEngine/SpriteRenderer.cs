// Stand-in for UnityEngine's UnityEngine.SpriteRenderer: a Renderer showing a sprite.
namespace UnityEngine
{
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }
}
