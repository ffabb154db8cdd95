using System;
using System.IO;

namespace Tests
{
    /// <summary>Paths of the example model and a scratch folder per test.</summary>
    static class ModelDir
    {
        /// <summary>The checkout: above the test binaries, or else the parent of this file's folder.</summary>
        public static string Root
        {
            get
            {
                var d = new DirectoryInfo(AppContext.BaseDirectory);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "nuget.config"))) d = d.Parent;
                return d != null ? d.FullName : Path.GetDirectoryName(SourceDir());
            }
        }
        static string SourceDir([System.Runtime.CompilerServices.CallerFilePath] string path = "") => Path.GetDirectoryName(path);
        public static string Model => Path.Combine(Root, "stubs", "model");
        /// <summary>A fresh copy of the example model, so that a test may write into it.</summary>
        public static string CopyModel(string name)
        {
            var dst = Scratch(name);
            foreach (var f in Directory.GetFiles(Model, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(dst, Path.GetRelativePath(Model, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            return dst;
        }
        public static string Scratch(string name)
        {
            var p = Path.Combine(Path.GetTempPath(), "etabs-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(p);
            return p;
        }
    }
}
