// Stand-in for I2 Localization's I2.Loc.SimpleJSON.JSON: Parse hands the text to Newtonsoft.Json's reader (comments skipped) and builds JSONClass/JSONArray/JSONData nodes; numbers keep the text they were written with. Text holding no value gives null; any other invalid text throws InvalidDataException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace I2.Loc.SimpleJSON
{
    public static class JSON
    {
        private static readonly Regex NumberText = new Regex(@"^-?[0-9]+(\.[0-9]+)?([eE][+-]?[0-9]+)?$");

        public static JSONNode Parse(string aJSON)
        {
            if (aJSON == null)
            {
                return null;
            }
            try
            {
                using JsonTextReader reader = new JsonTextReader(new StringReader(aJSON))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double
                };
                int[] lineStarts = LineStarts(aJSON);
                if (!Next(reader))
                {
                    return null;
                }
                JSONNode root = ReadValue(reader, aJSON, lineStarts);
                if (Next(reader))
                {
                    throw new InvalidDataException("JSON: unexpected " + reader.TokenType + " after the value at line "
                        + reader.LineNumber + ", position " + reader.LinePosition + ".");
                }
                return root;
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("JSON: " + exception.Message, exception);
            }
        }

        private static bool Next(JsonTextReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType != JsonToken.Comment)
                {
                    return true;
                }
            }
            return false;
        }

        private static void Require(JsonTextReader reader)
        {
            if (!Next(reader))
            {
                throw new InvalidDataException("JSON: the text ends inside an object or array.");
            }
        }

        private static JSONNode ReadValue(JsonTextReader reader, string text, int[] lineStarts)
        {
            switch (reader.TokenType)
            {
                case JsonToken.StartObject:
                {
                    JSONClass node = new JSONClass();
                    for (Require(reader); reader.TokenType != JsonToken.EndObject; Require(reader))
                    {
                        string key = (string)reader.Value;
                        Require(reader);
                        node[key] = ReadValue(reader, text, lineStarts);
                    }
                    return node;
                }
                case JsonToken.StartArray:
                {
                    JSONArray node = new JSONArray();
                    for (Require(reader); reader.TokenType != JsonToken.EndArray; Require(reader))
                    {
                        node.Add(ReadValue(reader, text, lineStarts));
                    }
                    return node;
                }
                case JsonToken.Integer:
                case JsonToken.Float:
                    return new JSONData(WrittenNumber(reader, text, lineStarts));
                case JsonToken.String:
                    return new JSONData((string)reader.Value);
                case JsonToken.Boolean:
                    return new JSONData((bool)reader.Value);
                case JsonToken.Null:
                case JsonToken.Undefined:
                    return null;
                default:
                    throw new InvalidDataException("JSON: unexpected " + reader.TokenType + " at line "
                        + reader.LineNumber + ", position " + reader.LinePosition + ".");
            }
        }

        private static string WrittenNumber(JsonTextReader reader, string text, int[] lineStarts)
        {
            int end = reader.LineNumber >= 1 && reader.LineNumber <= lineStarts.Length
                ? lineStarts[reader.LineNumber - 1] + reader.LinePosition : -1;
            if (end > 0 && end <= text.Length)
            {
                int start = end;
                while (start > 0 && "0123456789+-.eE".IndexOf(text[start - 1]) >= 0)
                {
                    start--;
                }
                string written = text.Substring(start, end - start);
                if (NumberText.IsMatch(written))
                {
                    return written;
                }
            }
            return Convert.ToString(reader.Value, CultureInfo.InvariantCulture);
        }

        private static int[] LineStarts(string text)
        {
            List<int> starts = new List<int> { 0 };
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                if (text[i] == '\n' || text[i] == '\r')
                {
                    starts.Add(i + 1);
                }
            }
            return starts.ToArray();
        }
    }
}
