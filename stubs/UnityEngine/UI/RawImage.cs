// Stand-in for UnityEngine's UnityEngine.UI.RawImage: a Graphic showing a texture region.
namespace UnityEngine.UI
{
    public class RawImage : Graphic
    {
        public Texture texture { get; set; }

        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }
}
