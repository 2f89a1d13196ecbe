// Stand-in for TextMesh Pro's TMPro.TMP_Settings: the project-wide default font and sprite assets (set by the host).
using UnityEngine;

namespace TMPro
{
    public class TMP_Settings : ScriptableObject
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }

        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
    }
}
