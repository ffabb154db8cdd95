/*
 * Runs a chosen sequence of controls against one ETABS model from the command line. Main splits
 * the arguments into a model, control names, Key=Value settings and an output folder. It resolves
 * every name to a control class before opening the session, and closes the session in a finally
 * block. Run gives each control a new ControlContext over the settings and the values set so far,
 * prints the result, then merges that result's values into the shared inputs for the next control.
 * Exit codes are 0 when every result is Ok, 1 when any failed, and 2 for argument or open errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Etabs.Sdk.Host
{
    /// <summary>etabs-host: opens a model through the ETABS API and runs the named controls on it in
    /// order, each with a fresh context over the same session and the values the controls before
    /// it set.</summary>
    public static class Program
    {
        const string Usage =
            "usage: etabs-host <model> <Control> [<Control> ...] [Key=Value ...] [--out <folder>]\n" +
            "  <model>    the model to open (a folder of ETABS table CSVs, e.g. stubs/model)\n" +
            "  <Control>  a control's class name, e.g. InDrift; several run in the given order\n" +
            "  Key=Value  a setting, given to every control\n" +
            "  --out      the output folder of the controls that write files";

        public static int Main(string[] args)
        {
            string model = null, outDir = "";
            var controls = new List<string>();
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The first argument not starting with '-' is the model, even if it contains '='. A
            // later argument with '=' after its first character becomes a setting: "Drift=0.004"
            // sets key "Drift", and a repeated key keeps its last value. Anything else, including
            // "=x", is a control name, kept in order.
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--out")
                {
                    // A trailing --out has no folder after it, so the run stops instead of reading
                    // past the end.
                    if (i + 1 >= args.Length) return Fail("--out needs a folder");
                    outDir = args[++i];
                }
                else if (a.StartsWith("-", StringComparison.Ordinal)) return Fail("unknown option " + a);
                else if (model == null) model = a;
                else if (a.IndexOf('=') > 0) settings[a.Substring(0, a.IndexOf('=')).Trim()] = a.Substring(a.IndexOf('=') + 1);
                else controls.Add(a);
            }
            if (model == null || controls.Count == 0) return Fail("give a model and at least one control");

            var types = ControlTypes();
            var run = new List<Type>();
            // Names are resolved before ETABS starts, so a misspelt control fails early and the
            // message lists the available names, sorted.
            foreach (string name in controls)
            {
                var t = types.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (t == null) return Fail("no control named " + name + "; controls: " + string.Join(", ", types.Select(x => x.Name).OrderBy(x => x)));
                run.Add(t);
            }

            EtabsSession session;
            try { session = EtabsSession.Open(model); }
            catch (Exception ex) { return Fail(ex.Message); }

            try
            {
                var results = Run(session, run.Select(t => (IControl)Activator.CreateInstance(t)).ToList(), model, outDir, settings, Console.Out);
                return results.Any(r => !r.IsOk) ? 1 : 0;
            }
            finally { session.Close(); }
        }

        /// <summary>Runs the controls in order on the session, each with a fresh context holding the
        /// settings and the values the controls before it set, and prints each result.</summary>
        public static List<ControlResult> Run(EtabsSession session, IList<IControl> controls, string modelPath, string outDir,
            IDictionary<string, string> settings, TextWriter output)
        {
            var inputs = new Dictionary<string, object>();
            var results = new List<ControlResult>();
            foreach (var control in controls)
            {
                string name = control.GetType().Name;
                output.WriteLine("== " + name);
                // The context copies inputs, so a control sees only values set by the controls
                // before it; its own Set calls reach later controls through the merge below.
                var ctx = new ControlContext(session, modelPath, outDir, settings, inputs, m => output.WriteLine("  log: " + m));
                ControlResult r;
                // A control that throws, or one that returns null, becomes a Failed result, so the
                // controls after it still run.
                try { r = control.Run(ctx); }
                catch (Exception ex) { r = ControlResult.Failed(name + " stopped: " + ex.GetType().Name + ": " + ex.Message); }
                if (r == null) r = ControlResult.Failed(name + " returned no result");
                Print(r, output);
                // Values merge after printing; a later control that sets the same key replaces the
                // earlier value.
                foreach (var kv in r.Values) inputs[kv.Key] = kv.Value;
                results.Add(r);
            }
            return results;
        }

        static int Fail(string message)
        {
            Console.Error.WriteLine("etabs-host: " + message);
            Console.Error.WriteLine(Usage);
            return 2;
        }

        /// <summary>The controls: the IControl classes of Etabs.Plugins.In.</summary>
        static List<Type> ControlTypes()
        {
            // Only concrete classes that implement IControl, in the assembly holding InSeismic,
            // count as controls.
            return typeof(Etabs.Plugins.In.InSeismic).Assembly.GetTypes()
                .Where(t => typeof(IControl).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract).ToList();
        }

        static void Print(ControlResult r, TextWriter output)
        {
            output.WriteLine((r.IsOk ? "Ok: " : "Failed: ") + r.Message);
            foreach (string m in r.Messages) output.WriteLine("  " + m);
            foreach (var t in r.Tables)
            {
                output.WriteLine("  [" + t.Title + "]");
                output.WriteLine("  " + string.Join(" | ", t.Columns));
                foreach (var row in t.Rows) output.WriteLine("  " + string.Join(" | ", row.Select(Text)));
            }
            foreach (var kv in r.Values) output.WriteLine("  set " + kv.Key + " = " + Text(kv.Value));
        }

        static string Text(object v)
        {
            if (v == null) return "";
            // Doubles and floats print with six significant digits: 0.0123456789 becomes
            // 0.0123457, and 1234567.0 becomes 1.23457E+06.
            if (v is double) return ((double)v).ToString("G6", CultureInfo.InvariantCulture);
            if (v is float) return ((float)v).ToString("G6", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }
    }
}
