using System;
using System.Collections.Generic;
using System.Globalization;

namespace Etabs.Sdk
{
    /// <summary>What a control runs with: the open model (may be null), the user's settings, the
    /// values earlier controls of the same run set (inputs), the model's path and an output folder.</summary>
    public class ControlContext
    {
        readonly IDictionary<string, string> _settings;
        readonly IDictionary<string, object> _inputs;
        readonly Action<string> _log;

        public ControlContext(EtabsSession etabs, string modelPath, string outputFolder,
            IDictionary<string, string> settings, IDictionary<string, object> inputs, Action<string> log = null)
        {
            Etabs = etabs;
            ModelPath = modelPath ?? "";
            OutputFolder = outputFolder ?? "";
            _settings = new Dictionary<string, string>(settings ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            _inputs = new Dictionary<string, object>(inputs ?? new Dictionary<string, object>(), StringComparer.Ordinal);
            _log = log;
        }

        public EtabsSession Etabs { get; private set; }
        public string ModelPath { get; private set; }
        public string OutputFolder { get; private set; }

        // ---- settings: what the user gives, else the control's default

        /// <summary>The setting as a number; the default when it is not given or not a number.</summary>
        public double GetNumber(string key, double defaultValue)
        {
            string s; double v;
            if (_settings.TryGetValue(key, out s) && double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return v;
            return defaultValue;
        }

        /// <summary>The setting's text as given (it may be blank); the default when it is not given.</summary>
        public string GetText(string key, string defaultValue)
        {
            string s;
            return _settings.TryGetValue(key, out s) && s != null ? s : defaultValue;
        }

        /// <summary>The setting as true/false, yes/no or 1/0; the default otherwise.</summary>
        public bool GetBool(string key, bool defaultValue)
        {
            string s;
            if (!_settings.TryGetValue(key, out s) || s == null) return defaultValue;
            switch (s.Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "1": return true;
                case "false": case "no": case "0": return false;
                default: return defaultValue;
            }
        }

        // ---- inputs: values earlier controls of the run stored with ControlResult.Set

        public bool HasInput(string key) { return key != null && _inputs.ContainsKey(key); }

        /// <summary>The value as it was set; null when no earlier control set it.</summary>
        public object Input(string key)
        {
            object v;
            return key != null && _inputs.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>The value as a number (a number, or text that is one); the default otherwise.</summary>
        public double InputNumber(string key, double defaultValue)
        {
            object v = Input(key);
            if (v == null || v is bool) return defaultValue;
            if (v is IConvertible && !(v is string))
            {
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return defaultValue; }
            }
            double d;
            return double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : defaultValue;
        }

        /// <summary>The value as text (numbers in invariant culture); the default when none was set.</summary>
        public string InputText(string key, string defaultValue)
        {
            object v = Input(key);
            return v == null ? defaultValue : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public void Log(string message)
        {
            if (_log != null) _log(message ?? "");
        }
    }
}
