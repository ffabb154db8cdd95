using System.Collections.Generic;

namespace Etabs.Sdk
{
    /// <summary>What a control returns: Ok or Failed with a message, further messages, tables, and
    /// the values it sets for the controls after it in the same run.</summary>
    public class ControlResult
    {
        public bool IsOk { get; private set; }
        public string Message { get; private set; }
        public List<string> Messages { get; } = new List<string>();
        public List<ResultTable> Tables { get; } = new List<ResultTable>();
        /// <summary>The values set, in the order they were set.</summary>
        public List<KeyValuePair<string, object>> Values { get; } = new List<KeyValuePair<string, object>>();

        ControlResult(bool ok, string message) { IsOk = ok; Message = message ?? ""; }

        public static ControlResult Ok(string message) { return new ControlResult(true, message); }
        public static ControlResult Failed(string message) { return new ControlResult(false, message); }

        public void AddMessage(string message) { Messages.Add(message ?? ""); }
        public void AddTable(ResultTable t) { if (t != null) Tables.Add(t); }

        /// <summary>Sets a value under a key; setting a key again replaces its value.</summary>
        public void Set(string key, object value)
        {
            int i = Values.FindIndex(v => v.Key == key);
            var kv = new KeyValuePair<string, object>(key, value);
            if (i >= 0) Values[i] = kv; else Values.Add(kv);
        }
    }

    /// <summary>A table of a control's result: a title, column heads and rows of cells.</summary>
    public class ResultTable
    {
        public string Title { get; private set; }
        public string[] Columns { get; private set; }
        public List<object[]> Rows { get; } = new List<object[]>();

        public ResultTable(string title, params string[] columns)
        {
            Title = title ?? "";
            Columns = columns ?? new string[0];
        }

        public void AddRow(params object[] cells) { Rows.Add(cells ?? new object[0]); }
    }
}
