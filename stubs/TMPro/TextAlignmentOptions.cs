// Stand-in for TextMesh Pro (TMPro)'s TMPro.TextAlignmentOptions: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public enum TextAlignmentOptions { }
}
