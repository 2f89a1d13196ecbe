/*
 * Reads on-screen positions, sizes and font sizes for UI sections from an optional user JSONC file
 * in the mod's config folder, falling back value by value to the embedded defaults. Default holds
 * only the embedded document, and Load or Read pairs a user document with those defaults. Get
 * assembles a Placement from six values, and each one comes from the user file only when it parses
 * as a float inside its allowed range.
 */
namespace DivineWar
{
    using I2.Loc.SimpleJSON;
    using System;
    using System.Globalization;
    using System.IO;

    // External placement/size values validated at runtime for every DivineWar UI
    // zone. Embedded defaults are the compatibility fallback; user values are JSONC.
    internal sealed class DivineUiLayoutSettings
    {
        private const string FileName = "ui-layout.jsonc";
        /// <summary>
        /// The embedded defaults are read once, when the type is first used.
        /// </summary>
        internal static DivineUiLayoutSettings Default { get; } = ReadEmbeddedDefaults();

        internal readonly struct Placement
        {
            internal readonly float X, Y, Width, Height, FontSize, MinFontSize;
            internal Placement(float x, float y, float width, float height,
                float fontSize, float minFontSize)
            {
                X = x; Y = y; Width = width; Height = height; FontSize = fontSize;
                // The minimum font size never exceeds the font size. For example, 12 and 14 give
                // 12.
                MinFontSize = Math.Min(fontSize, minFontSize);
            }
        }

        private readonly JSONClass local, defaults;
        private DivineUiLayoutSettings(JSONClass local, JSONClass defaults)
        {
            this.local = local;
            this.defaults = defaults;
        }

        internal static DivineUiLayoutSettings Load()
        {
            string dir = Path.GetDirectoryName(typeof(DivineUiLayoutSettings).Assembly.Location);
            string path = Path.Combine(dir, "config", FileName);
            // When no user file exists, the shared Default instance is returned.
            return File.Exists(path) ? Read(File.ReadAllText(path)) : Default;
        }

        internal static DivineUiLayoutSettings Read(string text)
        {
            // Any failure to parse the user text is not caught here.
            return new DivineUiLayoutSettings(ModeConfigDocument.Read(text), Default.defaults);
        }

        private static DivineUiLayoutSettings ReadEmbeddedDefaults()
        {
            using (Stream stream = typeof(DivineUiLayoutSettings).Assembly
                .GetManifestResourceStream("DivineWar.ui-layout.jsonc"))
            using (StreamReader reader = new StreamReader(stream))
            {
                // With no user document, Value always takes the embedded number.
                return new DivineUiLayoutSettings(null, ModeConfigDocument.Read(reader.ReadToEnd()));
            }
        }

        internal Placement Get(string section, bool stretch = false)
        {
            return new Placement(
                Value(section, "x", -2000f, 2000f),
                Value(section, "y", -2000f, 2000f),
                stretch ? 0f : Value(section, "width", 80f, 800f),
                Value(section, "height", 20f, 140f),
                Value(section, "fontSize", 8f, 64f),
                Value(section, "minFontSize", 6f, 64f));
        }

        internal float Value(string section, string key, float min, float max)
        {
            float value;
            // Bad or out-of-range user values are replaced silently. For example, a width of 900
            // exceeds 800, so the default width is used.
            if (float.TryParse((((JSONNode)local)?[section] as JSONClass)?[key]?.Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && value >= min && value <= max)
            {
                return value;
            }

            // Default values are parsed without any range check.
            return float.Parse(((JSONNode)defaults)[section][key].Value,
                CultureInfo.InvariantCulture);
        }
    }
}
