/*
 * Reads comma-separated tables into string rows and serves them by name from a directory. Tables
 * maps a key to a file name, reads that file on first request and caches the result, which is
 * empty if the file is absent. Table indexes header names case-insensitively and gives trimmed,
 * typed access to cells. FilledRows copies values down into blank key cells for tables that leave
 * repeated entries empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace EtabsSolver
{
    /// <summary>ETABS-exported csv table files: quoted fields, comma separated, header on line 1.</summary>
    public class Table
    {
        public string Name;
        public string[] Fields = new string[0];
        public List<string[]> Rows = new List<string[]>();
        /// <summary>
        /// Maps a header name to its column index, ignoring case; a repeated header keeps its last
        /// column.
        /// </summary>
        readonly Dictionary<string, int> _ix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static Table Read(string path)
        {
            var t = new Table { Name = Path.GetFileNameWithoutExtension(path) };
            // A missing or empty file yields a table with no fields and no rows, so lookups return
            // blanks and defaults instead of failing.
            if (!File.Exists(path)) return t;
            using (var sr = new StreamReader(path, System.Text.Encoding.UTF8))
            {
                string line = sr.ReadLine();
                if (line == null) return t;
                t.Fields = Split(line);
                for (int i = 0; i < t.Fields.Length; i++) t._ix[t.Fields[i].Trim()] = i;
                while ((line = sr.ReadLine()) != null)
                {
                    // Empty lines are skipped, but a line of only commas still becomes a row.
                    if (line.Length == 0) continue;
                    t.Rows.Add(Split(line));
                }
            }
            return t;
        }
        public bool Has(string field) { return _ix.ContainsKey(field); }
        public int Col(string field) { int i; return _ix.TryGetValue(field, out i) ? i : -1; }
        public string S(string[] row, string field)
        {
            int i = Col(field);
            // Unknown columns and rows shorter than the header give an empty string.
            return i >= 0 && i < row.Length ? row[i].Trim() : "";
        }
        public double D(string[] row, string field, double dflt = 0.0)
        {
            double v;
            // Parses with the invariant culture, so '.' is the decimal mark; a blank or unparsable
            // cell returns dflt.
            return double.TryParse(S(row, field), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : dflt;
        }
        /// <summary>
        /// Only 'Yes', in any letter case, is true.
        /// </summary>
        public bool B(string[] row, string field) { return S(row, field).Equals("Yes", StringComparison.OrdinalIgnoreCase); }

        /// <summary>Fill-down a few key columns (ETABS grouped-cell tables).</summary>
        public IEnumerable<string[]> FilledRows(params string[] keys)
        {
            // Before the first non-blank value in a key column, last holds null, so leading blank
            // cells become null.
            var last = new string[Fields.Length];
            var cols = new List<int>();
            foreach (var k in keys) { int c = Col(k); if (c >= 0) cols.Add(c); }
            foreach (var raw in Rows)
            {
                // Rows are copied and padded to header length, so Rows itself is not changed; keys
                // missing from the header are ignored.
                var r = (string[])raw.Clone();
                if (r.Length < Fields.Length) Array.Resize(ref r, Fields.Length);
                foreach (int c in cols)
                {
                    if (string.IsNullOrWhiteSpace(r[c])) r[c] = last[c];
                    else last[c] = r[c];
                }
                yield return r;
            }
        }

        static string[] Split(string line)
        {
            var parts = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field adds one quote character; any other
                    // quote only toggles quoting and is dropped. For example, "a,b","x""y" splits
                    // into a,b and x"y.
                    if (q && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else q = !q;
                }
                else if (ch == ',' && !q) { parts.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(ch);
            }
            // The last field is always added, so a trailing comma gives a final empty field and an
            // empty line gives one empty field.
            parts.Add(cur.ToString());
            return parts.ToArray();
        }
    }

    public class Tables
    {
        readonly string _dir;
        readonly Dictionary<string, Table> _cache = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        public Tables(string dir) { _dir = dir; }

        static string FileOf(string key)
        {
            // every character that is not a letter or digit becomes '_'
            var sb = new System.Text.StringBuilder();
            // For example, the key 'A - B' maps to A___B.csv.
            foreach (char ch in key) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString() + ".csv";
        }
        /// <summary>
        /// Checks the disk on every call, independent of the cache.
        /// </summary>
        public bool Has(string key) { return File.Exists(Path.Combine(_dir, FileOf(key))); }
        public Table this[string key]
        {
            get
            {
                Table t;
                // The cache is keyed case-insensitively; an absent file is cached as an empty
                // table, so a file created later is not read.
                if (_cache.TryGetValue(key, out t)) return t;
                t = Table.Read(Path.Combine(_dir, FileOf(key)));
                _cache[key] = t;
                return t;
            }
        }
    }
}
