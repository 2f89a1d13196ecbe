// Stand-in for TextMesh Pro's TMPro.TextOverflowModes: what text does past its rect.
namespace TMPro
{
    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
    }
}
