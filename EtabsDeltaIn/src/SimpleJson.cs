using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace EtabsDeltaIn
{
    /// <summary>
    /// The flat JSON objects this tool reads and writes (_pack_values.json and summary.json), on
    /// the framework's System.Text.Json.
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
            try
            {
                // A byte-order mark left in the text is skipped.
                using (var doc = JsonDocument.Parse(json.TrimStart('\uFEFF')))
                {
                    foreach (var p in doc.RootElement.EnumerateObject())
                    {
                        var v = p.Value;
                        if (v.ValueKind == JsonValueKind.Object || v.ValueKind == JsonValueKind.Array) continue;
                        map[p.Name] = v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? null : v.GetRawText();
                    }
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is InvalidOperationException)
            {
                throw new FormatException("Malformed JSON object: " + ex.Message, ex);
            }
            return map;
        }

        /// <summary>
        /// Escapes text for use inside a JSON string literal (without the quotes). Null gives "".
        /// </summary>
        public static string Escape(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : JsonEncodedText.Encode(s, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).ToString();
        }
    }
}
