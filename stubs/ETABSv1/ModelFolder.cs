// A plain stand-in for the ETABS API (ETABSv1), serving a model saved as table CSVs:
// the open model. Its tables are the CSV files of the model folder (EtabsSolver's naming and reader);
// its objects are read from those tables when the model opens and live in memory from then on,
// so the setters whose values a call reads back change them for the run and never write the
// files. Files hold kN and m; units.csv beside them (Table,Field,Units) names the units of each
// table field.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EtabsSolver;

namespace ETABSv1
{
    internal class FrameObject { public string Name, Label, Story, PtI, PtJ, Section = "", AutoSelect = ""; public eFrameDesignOrientation Orientation; public double[] Mods; }
    internal class AreaObject { public string Name, Label, Story; public eAreaDesignOrientation Orientation; public double[] Mods; }
    internal class FrameProp { public string Name, Material = "", Shape = ""; public double Depth, Width; }
    internal class MaterialProp
    {
        public string Name;
        public eMatType Type;
        // kN and m
        public double Fc;
        public bool Lightweight;
        public double FcsFactor, StrainAtFc, StrainUltimate, FinalSlope, FrictionAngle, DilatationalAngle;
        public int SSType, SSHysType;
    }
    internal class LoadPattern { public string Name; }
    internal class LoadCase { public string Name; public eLoadCaseType Type; public int SubType; public eLoadPatternType DesignType; }
    internal class Combo { public string Name; }
    internal class StoryRow { public string Name, SimilarTo = ""; public double Elevation, Height, SpliceHeight; public bool IsMaster, SpliceAbove; }

    internal class ModelFolder
    {
        public string Folder, TableDir;
        public bool Locked;
        public string DesignCode = "";
        public string[] CasesForDisplay;
        public double BaseElevation;
        public readonly List<StoryRow> Stories = new List<StoryRow>();
        public readonly Dictionary<string, double[]> Points = new Dictionary<string, double[]>();
        public readonly List<string> PointOrder = new List<string>();
        public readonly List<FrameObject> Frames = new List<FrameObject>();
        public readonly List<AreaObject> Areas = new List<AreaObject>();
        public readonly List<FrameProp> FrameProps = new List<FrameProp>();
        public readonly List<MaterialProp> Materials = new List<MaterialProp>();
        public readonly List<LoadPattern> Patterns = new List<LoadPattern>();
        public readonly List<LoadCase> Cases = new List<LoadCase>();
        public readonly List<Combo> Combos = new List<Combo>();

        readonly Tables _tables;
        // the table files of the folder, without .csv
        readonly List<string> _files;
        // table file name (lower case) -> field -> units
        readonly Dictionary<string, Dictionary<string, string>> _units = new Dictionary<string, Dictionary<string, string>>();
        // table file name (lower case) -> ETABS table name, from units.csv
        readonly Dictionary<string, string> _names = new Dictionary<string, string>();

        // Names of the tables ETABS fills by analysis and design: they are there only while the
        // model is locked (analysed).
        static readonly string[] ResultPrefixes = {
            "Base Reactions", "Joint Reactions", "Joint Displacements", "Joint Drifts", "Story Drifts", "Story Max",
            "Story Forces", "Story Stiffness", "Centers of Mass", "Diaphragm Center", "Mass Summary", "Modal ",
            "Element Forces", "Pier Forces", "Spandrel Forces", "Pier Section Properties", "Spandrel Section Properties",
            "Concrete Column ", "Concrete Beam ", "Concrete Joint ", "Shear Wall Pier ", "Shear Wall Spandrel " };

        public ModelFolder(string path)
        {
            // The model is a folder: its tables in tables/ (or the folder itself), units.csv beside them.
            Folder = File.Exists(path) ? Path.GetDirectoryName(Path.GetFullPath(path)) : Path.GetFullPath(path);
            TableDir = Directory.Exists(Path.Combine(Folder, "tables")) ? Path.Combine(Folder, "tables") : Folder;
            _tables = new Tables(TableDir);
            // The setters never write the files, so the folder's tables stay as they opened.
            _files = Directory.GetFiles(TableDir, "*.csv").Select(Path.GetFileNameWithoutExtension).OrderBy(f => f, StringComparer.Ordinal).ToList();
            ReadUnits(Path.Combine(Folder, "units.csv"));
            ReadObjects();
            // A model saved with its analysis results opens locked, as ETABS opens it.
            Locked = _files.Any(f => IsResult(NameOfFile(f)));
        }

        public static string FileOf(string tableName)
        {
            var sb = new System.Text.StringBuilder();
            foreach (char ch in tableName) sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString();
        }

        public static bool IsResult(string tableName)
        {
            return ResultPrefixes.Any(p => tableName.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The ETABS name of a table file: units.csv's name for it, else its file name with
        /// "___" read as " - " and "_" as a space.</summary>
        string NameOfFile(string file)
        {
            string nm;
            if (_names.TryGetValue(file.ToLowerInvariant(), out nm)) return nm;
            return file.Replace("___", " - ").Replace('_', ' ');
        }

        /// <summary>The tables there are now: the folder's files, the results only while locked.</summary>
        public List<string> TableNames()
        {
            return _files.Select(NameOfFile).Where(n => Locked || !IsResult(n)).ToList();
        }

        /// <summary>The table's file, matched case-insensitively; null when the model lacks it.</summary>
        public EtabsSolver.Table ReadTable(string tableName)
        {
            string key = FileOf(tableName);
            string file = _files.FirstOrDefault(f => string.Equals(f, key, StringComparison.OrdinalIgnoreCase));
            if (file == null) return null;
            if (!Locked && IsResult(NameOfFile(file))) return null;
            return _tables[file];
        }

        /// <summary>The units of a table field as units.csv gives them; "" for a unitless field.</summary>
        public string UnitsOf(string tableName, string field)
        {
            Dictionary<string, string> f; string u;
            if (_units.TryGetValue(FileOf(tableName).ToLowerInvariant(), out f) && f.TryGetValue(field.Trim(), out u)) return u;
            return "";
        }

        void ReadUnits(string path)
        {
            var t = EtabsSolver.Table.Read(path);
            foreach (var r in t.Rows)
            {
                string table = t.S(r, "Table"), field = t.S(r, "Field"), units = t.S(r, "Units");
                if (table.Length == 0) continue;
                string key = FileOf(table).ToLowerInvariant();
                _names[key] = table;
                Dictionary<string, string> f;
                if (!_units.TryGetValue(key, out f)) _units[key] = f = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A row with a blank field only names the table.
                if (field.Length > 0 && units.Length > 0) f[field] = units;
            }
        }

        /// <summary>The factor from kN and m to the present units for a units text such as m, kN,
        /// kN-m, m2, kN/m2 or 1/m: products with '-', one '/' for the divisor, powers as digits.</summary>
        public static double Factor(string units, double force, double length)
        {
            if (string.IsNullOrWhiteSpace(units)) return 1.0;
            string[] parts = units.Trim().Split('/');
            double f = Product(parts[0], force, length);
            for (int i = 1; i < parts.Length; i++) f /= Product(parts[i], force, length);
            return f;
        }

        static double Product(string part, double force, double length)
        {
            double f = 1.0;
            foreach (string tok in part.Split('-'))
            {
                string u = tok.Trim();
                int k = u.Length;
                while (k > 0 && char.IsDigit(u[k - 1])) k--;
                string unit = u.Substring(0, k);
                int pow = k < u.Length ? int.Parse(u.Substring(k), CultureInfo.InvariantCulture) : 1;
                double b;
                if (unit == "kN") b = force;
                else if (unit == "m") b = length;
                else if (unit == "" || unit == "s" || unit == "C") b = 1.0;
                else throw new InvalidDataException("units.csv: unit '" + unit + "' in '" + part + "' is not kN, m or s");
                f *= Math.Pow(b, pow);
            }
            return f;
        }

        // ------------------------------------------------------------------ objects
        EtabsSolver.Table T(string name) { return _tables[FileOf(name)]; }

        void ReadObjects()
        {
            var tb = T("Tower and Base Story Definitions");
            BaseElevation = tb.Rows.Count > 0 ? tb.D(tb.Rows[0], "BSElev", 0) : 0;
            var sd = T("Story Definitions");
            // The table lists the top story first.
            double z = BaseElevation;
            foreach (var r in sd.Rows.AsEnumerable().Reverse())
            {
                string nm = sd.Has("Name") ? sd.S(r, "Name") : sd.S(r, "Story");
                double h = sd.D(r, "Height", 0);
                z += h;
                Stories.Add(new StoryRow { Name = nm, Height = h, Elevation = sd.Has("Elevation") ? sd.D(r, "Elevation", z) : z,
                    IsMaster = sd.B(r, "Is Master Story"), SimilarTo = sd.S(r, "Similar To"), SpliceAbove = sd.B(r, "Splice Story"), SpliceHeight = sd.D(r, "Splice Height", 0) });
            }

            var pc = T("Point Object Connectivity");
            foreach (var r in pc.Rows)
            {
                string nm = pc.S(r, "UniqueName");
                if (nm.Length == 0 || Points.ContainsKey(nm)) continue;
                Points[nm] = new[] { pc.D(r, "X", 0), pc.D(r, "Y", 0), pc.D(r, "Z", 0) };
                PointOrder.Add(nm);
            }

            var frameMods = new Dictionary<string, double[]>();
            var fm = T("Frame Assignments - Property Modifiers");
            string[] fmCols = { "Area Modifier", "As2 Modifier", "As3 Modifier", "J Modifier", "I22 Modifier", "I33 Modifier", "Mass Modifier", "Weight Modifier" };
            foreach (var r in fm.Rows) frameMods[fm.S(r, "UniqueName")] = fmCols.Select(c => fm.D(r, c, 1.0)).ToArray();
            var fs = T("Frame Assignments - Section Properties");
            var secOf = new Dictionary<string, string[]>();
            foreach (var r in fs.Rows) secOf[fs.S(r, "UniqueName")] = new[] { fs.S(r, "Section Property"), fs.S(r, "Auto Select List") };
            foreach (var kind in new[] { "Column", "Beam", "Brace" })
            {
                var t = T(kind + " Object Connectivity");
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, "Unique Name");
                    if (nm.Length == 0 || Frames.Any(f => f.Name == nm)) continue;
                    var fo = new FrameObject { Name = nm, Story = t.S(r, "Story"), Label = t.S(r, kind + "Bay"),
                        PtI = t.S(r, "UniquePtI"), PtJ = t.S(r, "UniquePtJ"),
                        Orientation = kind == "Column" ? eFrameDesignOrientation.Column : kind == "Beam" ? eFrameDesignOrientation.Beam : eFrameDesignOrientation.Brace };
                    string[] s;
                    if (secOf.TryGetValue(nm, out s)) { fo.Section = s[0]; fo.AutoSelect = s[1] == "N/A" ? "" : s[1]; }
                    double[] m;
                    fo.Mods = frameMods.TryGetValue(nm, out m) ? m : Enumerable.Repeat(1.0, 8).ToArray();
                    Frames.Add(fo);
                }
            }

            var areaMods = new Dictionary<string, double[]>();
            var am = T("Area Assignments - Stiffness Modifiers");
            string[] amCols = { "f11 Modifier", "f22 Modifier", "f12 Modifier", "m11 Modifier", "m22 Modifier", "m12 Modifier", "v13 Modifier", "v23 Modifier", "Mass Modifier", "Weight Modifier" };
            foreach (var r in am.Rows) areaMods[am.S(r, "UniqueName")] = amCols.Select(c => am.D(r, c, 1.0)).ToArray();
            foreach (var kind in new[] { "Floor", "Wall", "Null Area" })
            {
                var t = T(kind + " Object Connectivity");
                string nmCol = t.Has("Unique Name") ? "Unique Name" : "UniqueName";
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, nmCol);
                    if (nm.Length == 0 || Areas.Any(a => a.Name == nm)) continue;
                    double[] m;
                    Areas.Add(new AreaObject { Name = nm, Story = t.S(r, "Story"), Label = t.S(r, kind == "Null Area" ? "AreaBay" : kind + "Bay"),
                        Orientation = kind == "Floor" ? eAreaDesignOrientation.Floor : kind == "Wall" ? eAreaDesignOrientation.Wall : eAreaDesignOrientation.Null,
                        Mods = areaMods.TryGetValue(nm, out m) ? m : Enumerable.Repeat(1.0, 10).ToArray() });
                }
            }

            var sum = T("Frame Section Property Definitions - Summary");
            foreach (var r in sum.Rows)
                FrameProps.Add(new FrameProp { Name = sum.S(r, "Name"), Material = sum.S(r, "Material"), Shape = sum.S(r, "Shape"),
                    Depth = sum.D(r, "t3", 0), Width = sum.D(r, "t2", 0) });
            foreach (var shape in new[] { "Concrete Rectangular", "Concrete Circle" })
            {
                var t = T("Frame Section Property Definitions - " + shape);
                foreach (var r in t.Rows)
                {
                    string nm = t.S(r, "Name");
                    var p = FrameProps.FirstOrDefault(x => x.Name == nm);
                    if (p == null) FrameProps.Add(p = new FrameProp { Name = nm });
                    p.Shape = shape;
                    if (t.S(r, "Material").Length > 0) p.Material = t.S(r, "Material");
                    p.Depth = t.Has("Depth") ? t.D(r, "Depth", 0) : t.D(r, "Diameter", 0);
                    p.Width = t.Has("Width") ? t.D(r, "Width", 0) : p.Depth;
                }
            }

            var mg = T("Material Properties - General");
            foreach (var r in mg.Rows)
            {
                string type = mg.S(r, "Type");
                // Any material type other than Concrete, Rebar or Steel is read as 0 here, a value
                // outside eMatType. ETABS instead gives such materials their own eMatType members,
                // for example Aluminum, ColdFormed or Tendon.
                Materials.Add(new MaterialProp { Name = mg.S(r, "Material"),
                    Type = type == "Concrete" ? eMatType.Concrete : type == "Rebar" ? eMatType.Rebar : type == "Steel" ? eMatType.Steel : 0 });
            }
            var mc = T("Material Properties - Concrete Data");
            foreach (var r in mc.Rows)
            {
                var m = Material(mc.S(r, "Material"));
                if (m == null) continue;
                m.Fc = mc.D(r, "Fc", 0); m.Lightweight = mc.B(r, "LtWtConc");
                m.StrainAtFc = mc.D(r, "SFc", 0); m.StrainUltimate = mc.D(r, "SCap", 0); m.FinalSlope = mc.D(r, "FinalSlope", 0);
                m.FrictionAngle = mc.D(r, "FAngle", 0); m.DilatationalAngle = mc.D(r, "DAngle", 0); m.FcsFactor = mc.D(r, "FcsFactor", 0);
                m.SSType = StressStrainType(mc.S(r, "SSCurveOpt")); m.SSHysType = HysteresisType(mc.S(r, "SSHysType"));
            }
            var lp = T("Load Pattern Definitions");
            foreach (var r in lp.Rows)
                Patterns.Add(new LoadPattern { Name = lp.S(r, "Name") });

            var ls = T("Load Case Definitions - Linear Static");
            foreach (var r in ls.Rows)
                if (ls.S(r, "Name").Length > 0 && !Cases.Any(c => c.Name == ls.S(r, "Name")))
                    Cases.Add(new LoadCase { Name = ls.S(r, "Name"), Type = eLoadCaseType.LinearStatic, DesignType = PatternType(ls.S(r, "Design Type")) });
            foreach (var kind in new[] { "Eigen", "Ritz" })
            {
                var t = T("Modal Case Definitions - " + kind);
                foreach (var r in t.Rows)
                    Cases.Add(new LoadCase { Name = t.S(r, "Name"), Type = eLoadCaseType.Modal, SubType = kind == "Eigen" ? 1 : 2, DesignType = eLoadPatternType.Other });
            }
            var rs = T("Load Case Definitions - Response Spectrum");
            foreach (var r in rs.Rows)
                if (rs.S(r, "Name").Length > 0 && !Cases.Any(c => c.Name == rs.S(r, "Name")))
                    Cases.Add(new LoadCase { Name = rs.S(r, "Name"), Type = eLoadCaseType.ResponseSpectrum, DesignType = PatternType(rs.S(r, "Design Type")) });

            var lc = T("Load Combination Definitions");
            // ETABS writes a combination's name on its first row only.
            foreach (var r in lc.FilledRows("Name"))
            {
                string nm = lc.S(r, "Name");
                if (nm.Length > 0 && !Combos.Any(x => x.Name == nm)) Combos.Add(new Combo { Name = nm });
            }
        }

        public MaterialProp Material(string name) { return Materials.FirstOrDefault(m => m.Name == name); }

        static eLoadPatternType PatternType(string text)
        {
            string t = (text ?? "").Trim();
            if (t.StartsWith("Seismic", StringComparison.OrdinalIgnoreCase) || t.StartsWith("Quake", StringComparison.OrdinalIgnoreCase)) return eLoadPatternType.Quake;
            if (t.Equals("Dead", StringComparison.OrdinalIgnoreCase)) return eLoadPatternType.Dead;
            if (t.Replace(" ", "").Equals("SuperDead", StringComparison.OrdinalIgnoreCase)) return eLoadPatternType.SuperDead;
            if (t.Equals("Live", StringComparison.OrdinalIgnoreCase)) return eLoadPatternType.Live;
            if (t.Equals("Wind", StringComparison.OrdinalIgnoreCase)) return eLoadPatternType.Wind;
            return eLoadPatternType.Other;
        }

        static int StressStrainType(string text)
        {
            switch (text.Trim()) { case "User": return 0; case "Simple": return 1; case "Mander": return 2; default: return 1; }
        }

        static int HysteresisType(string text)
        {
            switch (text.Trim()) { case "Elastic": return 0; case "Kinematic": return 1; case "Takeda": return 2; case "Pivot": return 3; case "Concrete": return 4; default: return 0; }
        }
    }
}
