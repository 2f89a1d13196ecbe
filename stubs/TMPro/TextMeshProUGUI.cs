// Stand-in for TextMesh Pro (TMPro)'s TMPro.TextMeshProUGUI: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public class TextMeshProUGUI : TMP_Text { }
}
