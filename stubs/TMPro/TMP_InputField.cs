// Stand-in for TextMesh Pro (TMPro)'s TMPro.TMP_InputField: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable { }
}
