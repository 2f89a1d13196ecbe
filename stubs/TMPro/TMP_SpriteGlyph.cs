// Stand-in for TextMesh Pro's TMPro.TMP_SpriteGlyph: one sprite's glyph (metrics and rect in the sprite sheet).
using UnityEngine.TextCore;

namespace TMPro
{
    public class TMP_SpriteGlyph
    {
        public TMP_SpriteGlyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index { get; set; }

        public GlyphMetrics metrics { get; set; }

        public GlyphRect glyphRect { get; set; }

        public float scale { get; set; }

        public int atlasIndex { get; set; }
    }
}
