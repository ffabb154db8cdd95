using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>A database table of the model as the session read it: named columns and rows of
    /// text cells.</summary>
    public class Table
    {
        readonly string[] _columns;
        readonly string[][] _rows;
        readonly Dictionary<string, int> _ix = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The table from ETABS's flat record array: numberRecords rows of fields.Length cells.</summary>
        public Table(string[] fields, int numberRecords, string[] data)
        {
            _columns = fields ?? new string[0];
            for (int i = 0; i < _columns.Length; i++) _ix[Key(_columns[i])] = i;
            _rows = new string[numberRecords][];
            for (int r = 0; r < numberRecords; r++)
            {
                _rows[r] = new string[_columns.Length];
                for (int c = 0; c < _columns.Length; c++)
                {
                    int k = r * _columns.Length + c;
                    _rows[r][c] = data != null && k < data.Length ? data[k] ?? "" : "";
                }
            }
        }

        public int RowCount { get { return _rows.Length; } }
        public IEnumerable<string> Columns { get { return _columns; } }

        /// <summary>Column names match case-insensitively and regardless of spaces ("Output Case" ==
        /// "OutputCase").</summary>
        public bool Has(string column) { return column != null && _ix.ContainsKey(Key(column)); }

        static string Key(string column) { return column.Trim().Replace(" ", ""); }

        /// <summary>The cell's text; "" for a column the table lacks or a row out of range.</summary>
        public string Get(int row, string column)
        {
            int c;
            if (row < 0 || row >= _rows.Length || column == null || !_ix.TryGetValue(Key(column), out c)) return "";
            return _rows[row][c];
        }

        /// <summary>The cell as a number; def when it is blank or not a number.</summary>
        public double GetNumber(int row, string column, double def = 0)
        {
            double v;
            return double.TryParse(Get(row, column).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
    }
}
