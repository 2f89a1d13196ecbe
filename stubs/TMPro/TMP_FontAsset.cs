// Stand-in for TextMesh Pro's TMPro.TMP_FontAsset: a font asset made from a source Font; a dynamic one can add any character.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.sourceFontFile = font;
            return asset;
        }

        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) =>
            tryAddCharacter && sourceFontFile != null;
    }
}
