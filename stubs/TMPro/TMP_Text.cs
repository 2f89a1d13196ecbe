// Stand-in for TextMesh Pro's TMPro.TMP_Text: text and its settings held as values; preferred size is a plain estimate.
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.Graphic
    {
        private static readonly Regex tags = new Regex("<[^>]*>");

        public virtual string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public float fontSizeMin { get; set; }

        public float fontSizeMax { get; set; }

        public bool enableAutoSizing { get; set; }

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public TextOverflowModes overflowMode { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        public bool richText { get; set; } = true;

        public float lineSpacing { get; set; }

        public TMP_SpriteAsset spriteAsset { get; set; }

        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);

        public float outlineWidth { get; set; }

        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            string plain = richText ? tags.Replace(text ?? "", "") : text ?? "";
            // TMP measures the font's glyphs; this stub takes each character as half the font size
            // wide and each line as 1.2 font sizes tall, so at size 36, "hello" in width 50 wraps
            // to 2 lines and gives 50 by 86.4.
            float charWidth = fontSize * 0.5f;
            float widest = 0f;
            int lines = 0;
            foreach (string line in plain.Split('\n'))
            {
                float lineWidth = line.Length * charWidth;
                int wrapped = enableWordWrapping && width > 0f && lineWidth > width ? (int)Math.Ceiling(lineWidth / width) : 1;
                widest = Math.Max(widest, wrapped > 1 ? width : lineWidth);
                lines += wrapped;
            }
            return new Vector2(widest, lines * fontSize * (1.2f + lineSpacing / 100f));
        }
    }
}
