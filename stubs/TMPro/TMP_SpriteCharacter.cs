// Stand-in for TextMesh Pro's TMPro.TMP_SpriteCharacter: a named sprite character (code point and glyph) of a sprite asset.
namespace TMPro
{
    public class TMP_SpriteCharacter
    {
        public TMP_SpriteCharacter(uint unicode, TMP_SpriteAsset spriteAsset, TMP_SpriteGlyph glyph)
        {
            this.unicode = unicode;
            textAsset = spriteAsset;
            this.glyph = glyph;
        }

        public uint unicode { get; set; }

        public TMP_SpriteAsset textAsset { get; set; }

        public TMP_SpriteGlyph glyph { get; set; }

        public string name { get; set; }

        public float scale { get; set; } = 1f;
    }
}
