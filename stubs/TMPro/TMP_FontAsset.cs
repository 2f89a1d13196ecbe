// Stand-in for TextMesh Pro (TMPro)'s TMPro.TMP_FontAsset: only what the plugin calls, reads by name or patches.
namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.ScriptableObject { }
}
