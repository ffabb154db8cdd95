using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Minimal JSON support for the flat files this tool reads and writes (_pack_values.json and
    /// summary.json).
    /// </summary>
    public static class SimpleJson
    {
        /// <summary>
        /// Reads a flat JSON object into a key-to-text map. Strings are unescaped; numbers, true
        /// and false are kept as their literal text and parsed by the caller with the invariant
        /// culture. null gives a null value. Nested objects and arrays are skipped. Keys match in
        /// any letter case, and a repeated key keeps its last value. Malformed text throws a
        /// FormatException.
        /// </summary>
        public static Dictionary<string, string> ParseFlatObject(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(json)) return map;

            int i = 0;
            SkipWs(json, ref i);
            // A byte-order mark left in the text is skipped.
            if (i < json.Length && json[i] == '\uFEFF') { i++; SkipWs(json, ref i); }
            Expect(json, ref i, '{');
            SkipWs(json, ref i);
            if (i < json.Length && json[i] == '}') return map;

            while (true)
            {
                SkipWs(json, ref i);
                string key = ReadString(json, ref i);
                SkipWs(json, ref i);
                Expect(json, ref i, ':');
                SkipWs(json, ref i);
                if (i >= json.Length) throw new FormatException("JSON: value expected after \"" + key + "\".");

                char c = json[i];
                if (c == '"')
                {
                    map[key] = ReadString(json, ref i);
                }
                else if (c == '{' || c == '[')
                {
                    SkipNested(json, ref i);
                }
                else
                {
                    int start = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}' && !char.IsWhiteSpace(json[i])) i++;
                    string raw = json.Substring(start, i - start);
                    if (raw.Length == 0) throw new FormatException("JSON: value expected after \"" + key + "\".");
                    map[key] = raw == "null" ? null : raw;
                }

                SkipWs(json, ref i);
                if (i < json.Length && json[i] == ',') { i++; continue; }
                Expect(json, ref i, '}');
                return map;
            }
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal (without the quotes). Null gives "".
        /// </summary>
        public static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length + 8);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static void SkipWs(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
                throw new FormatException(string.Format(CultureInfo.InvariantCulture, "JSON: '{0}' expected at position {1}.", c, i));
            i++;
        }

        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON: bad \\u escape.");
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // \" \\ \/ and any other escaped character stand for themselves.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON: unterminated string.");
        }

        /// <summary>
        /// Steps over a nested object or array, including any brackets inside its strings.
        /// </summary>
        private static void SkipNested(string s, ref int i)
        {
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"') { ReadString(s, ref i); continue; }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']') depth--;
                i++;
                if (depth == 0) return;
            }
            throw new FormatException("JSON: unterminated object or array.");
        }
    }
}
