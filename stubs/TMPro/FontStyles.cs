// Stand-in for TextMesh Pro (TMPro)'s TMPro.FontStyles: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public enum FontStyles { }
}
