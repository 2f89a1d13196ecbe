// Stand-in for UnityEngine's UnityEngine.UI.Image: a Graphic showing a sprite.
namespace UnityEngine.UI
{
    public class Image : Graphic
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3,
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }
    }
}
