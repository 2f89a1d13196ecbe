// Stand-in for TextMesh Pro (TMPro)'s TMPro.TextOverflowModes: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public enum TextOverflowModes 
{
    Ellipsis,
}
}
