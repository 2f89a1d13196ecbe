/*
 * Holds per-distance x and y offsets and an in-front-of-scenery flag for the Classic map node,
 * read from JSONC. Defaults come from an embedded resource parsed with no fallback. A config file
 * next to the plugin assembly, if there is one, is parsed on top of a copy of those defaults, so
 * it only needs the fields it changes. Malformed sections, keys or values raise
 * InvalidDataException, and Load wraps any failure with the file's name. Distances must be 0 to 7.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using I2.Loc.SimpleJSON;

namespace DivineWar;

internal sealed class ClassicNodeLayoutSettings
{
    private const string FileName = "classic-node-layout.jsonc";
    private readonly Dictionary<int, (int X, int Y, bool Foreground)> sections;

    /// <summary>
    /// The defaults are parsed once, on first use of the type, with no fallback.
    /// </summary>
    internal static ClassicNodeLayoutSettings Default { get; } = ReadEmbeddedDefaults();

    private ClassicNodeLayoutSettings(ClassicNodeLayoutSettings fallback)
    {
        // The fallback dictionary is copied, so overrides read from a file never change Default.
        sections = fallback == null ? new Dictionary<int, (int, int, bool)>() :
            new Dictionary<int, (int, int, bool)>(fallback.sections);
    }

    internal (int X, int Y, bool Foreground) At(int distance)
    {
        // An unconfigured distance returns (0, 0, false), which Apply treats as no move.
        return sections.TryGetValue(distance, out var offset) ? offset : default;
    }

    internal static ClassicNodeLayoutSettings Load()
    {
        // The file is looked for in a config folder beside the plugin assembly.
        var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config", FileName);
        // With no file, the embedded defaults are used unchanged.
        if (!File.Exists(path)) return Default;
        try { return Read(File.ReadAllText(path)); }
        catch (Exception e)
        {
            // Any failure, including read errors, is rethrown with the original exception kept as
            // the inner exception.
            throw new InvalidDataException("Invalid classic-node-layout.jsonc", e);
        }
    }

    private static ClassicNodeLayoutSettings ReadEmbeddedDefaults()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream("DivineWar.classic-node-layout.jsonc");
        using var reader = new StreamReader(stream);
        // A null fallback makes the parse start from an empty table.
        return Read(reader.ReadToEnd(), null);
    }

    internal static ClassicNodeLayoutSettings Read(string text)
    {
        return Read(text, Default);
    }

    private static ClassicNodeLayoutSettings Read(string text, ClassicNodeLayoutSettings fallback)
    {
        var settings = new ClassicNodeLayoutSettings(fallback);

        var root = ModeConfigDocument.Read(text);
        var sections = root["sections"];
        // A document without sections keeps every fallback entry.
        if (sections == null) return settings;
        if (sections is not JSONClass values) throw new InvalidDataException("sections must be an object.");

        foreach (KeyValuePair<string, JSONNode> entry in values)
        {
            // NumberStyles.None rejects signs and whitespace, so "3" passes while "+3", " 3" and
            // "-1" throw, as do keys above 7 and non-object values.
            if (!int.TryParse(entry.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var distance) ||
                distance is < 0 or > 7 || entry.Value is not JSONClass placement)
                throw new InvalidDataException("Invalid classic map distance: " + entry.Key);
            // Missing fields keep the existing entry's values; a file giving only y for distance 5
            // keeps the default x and flag there.
            var fallbackOffset = settings.At(distance);
            var foregroundNode = placement["inFrontOfScenery"];
            var foreground = fallbackOffset.Foreground;
            // bool.TryParse accepts true or false in any letter case; anything else throws.
            if (foregroundNode != null && !bool.TryParse(foregroundNode.Value, out foreground))
                throw new InvalidDataException("Invalid inFrontOfScenery at distance " + distance);
            settings.sections[distance] = (
                ReadOffset(placement, "x", fallbackOffset.X),
                ReadOffset(placement, "y", fallbackOffset.Y),
                foreground);
        }
        return settings;
    }

    private static int ReadOffset(JSONClass placement, string axis, int fallback)
    {
        var node = placement[axis];
        if (node == null) return fallback;
        // NumberStyles.Integer allows a sign and surrounding whitespace, so -40 is valid, but a
        // decimal such as 1.5 throws.
        if (int.TryParse(node.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return integer;
        throw new InvalidDataException("Invalid classic node offset: " + axis);
    }

}
