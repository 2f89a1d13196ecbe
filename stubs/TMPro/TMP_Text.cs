// Stand-in for TextMesh Pro (TMPro)'s TMPro.TMP_Text: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { }
}
