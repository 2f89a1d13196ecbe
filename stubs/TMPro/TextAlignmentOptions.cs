// Stand-in for TextMesh Pro's TMPro.TextAlignmentOptions: horizontal and vertical text alignment (TMP's values).
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
        MidlineLeft = 4097,
    }
}
