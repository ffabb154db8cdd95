using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EtabsSolver.Design
{
    /// <summary>
    /// The role of every beam of the model, read from the framing layout (BeamSupports):
    ///
    ///   * in a wall: lies along a shear wall (ModelReader.InWallBeams; by default already a null line);
    ///   * marked: the designer's marker section NONE or B1 — not a frame member;
    ///   * girder: both ends on columns, walls or supports;
    ///   * secondary: an end on other beams only;
    ///   * cantilever: one end free;
    ///   * equilibrium torsion: the line of beams a cantilever ends on, away from a column and with no back
    ///     span — the cantilever's moment stays in equilibrium only through their torsion (ACI 22.7.3), so
    ///     their J must not be reduced;
    ///   * perimeter: floor on one side only.
    /// </summary>
    public class BeamRoles
    {
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public class Beam
        {
            public string Name;
            /// <summary>Why the beam carries equilibrium torsion; null when it does not.</summary>
            public string Equilibrium;
            public bool InWall, Marked;
        }

        public readonly List<Beam> Beams = new List<Beam>();
        public readonly List<string> Notes = new List<string>();

        readonly List<string> _eqLines = new List<string>();
        readonly List<string> _perimeter = new List<string>();
        int _girders, _secondary, _cantilevers, _free;

        /// <summary>"-" in the spec: no equilibrium beams at all.</summary>
        public static bool IsNone(string s) { return (s ?? "").Trim() == "-"; }
        /// <summary>Blank or "auto": the equilibrium beams are found from the model.</summary>
        public static bool IsAuto(string s)
        {
            var v = (s ?? "").Trim();
            return v.Length == 0 || v.Equals("auto", StringComparison.OrdinalIgnoreCase) || v.Equals("automatic", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A horizontal frame that is neither column, brace nor link.</summary>
        static bool IsBeam(Frame f) { return !f.IsColumn && !f.IsBrace && !f.IsLink && Math.Abs(f.I.Z - f.J.Z) < 0.05; }

        static bool MarkerSection(Frame f)
        {
            string s = f.Sec == null ? "" : (f.Sec.Name ?? "").Trim();
            return s.Equals("NONE", StringComparison.OrdinalIgnoreCase) || s.Equals("B1", StringComparison.OrdinalIgnoreCase);
        }

        public static BeamRoles FromModel(StructuralModel m)
        {
            var r = new BeamRoles();
            var beams = m.Frames.Where(IsBeam).ToList();
            var inWall = new HashSet<Frame>(ModelReader.InWallBeams(m));
            // in-wall beams ModelReader already turned into null lines still are the wall's beams
            var nullInWall = m.NullLines.Where(f => f.Sec != null && IsBeam(f)).ToList();
            var byFrame = new Dictionary<Frame, Beam>();
            foreach (var f in beams.Concat(nullInWall))
                byFrame[f] = new Beam { Name = f.Name, InWall = inWall.Contains(f) || nullInWall.Contains(f), Marked = MarkerSection(f) };
            r.Beams.AddRange(byFrame.Values);

            var sup = BeamSupports.Of(m);
            foreach (var f in beams)
            {
                var b = byFrame[f];
                if (b.InWall || b.Marked) continue;
                var s = sup.For(f);
                if (s == null) continue;
                if (s.Cantilever) r._cantilevers++;
                else if (!s.A.Supported) r._free++;
                else if (s.A.SupportBeams.Count > 0 && s.A.ColumnsBelow.Count == 0 || s.B.SupportBeams.Count > 0 && s.B.ColumnsBelow.Count == 0) r._secondary++;
                else r._girders++;
                if (!s.Cantilever) continue;
                var root = s.Root;
                string what = f.Label + "/" + f.Story + " (" + s.Span.ToString("0.00", C) + " m)";
                // a column at the root, or a back span going on past it, takes the cantilever's moment
                if (root.ColumnsBelow.Count > 0 || root.SupportBeams.Count == 0) continue;
                if (root.Continuous) { r.Notes.Add("cantilever " + what + " is balanced by its back span: no equilibrium torsion"); continue; }
                // the whole line of each supporting beam twists, from the root out to its own supports
                var carried = new List<Frame>();
                foreach (var g in root.SupportBeams)
                {
                    var gs = sup.For(g);
                    foreach (var h in gs != null ? gs.Chain : new List<Frame> { g }) if (!carried.Contains(h)) carried.Add(h);
                }
                foreach (var h in carried)
                {
                    Beam hb;
                    if (!byFrame.TryGetValue(h, out hb)) continue;
                    hb.Equilibrium = (hb.Equilibrium == null ? "" : hb.Equilibrium + ", ") + "cantilever " + f.Label + "/" + f.Story;
                }
                r._eqLines.Add(string.Join(" + ", carried.Select(h => h.Label + "/" + h.Story)) + " carry cantilever " + what);
            }

            // perimeter: a point just off the beam's middle is inside the floor on one side only
            foreach (var f in beams)
            {
                if (byFrame[f].InWall || byFrame[f].Marked) continue;
                double dx = f.J.X - f.I.X, dy = f.J.Y - f.I.Y, l = Math.Sqrt(dx * dx + dy * dy);
                if (l < 1e-6) continue;
                double mx = (f.I.X + f.J.X) / 2, my = (f.I.Y + f.J.Y) / 2, nx = -dy / l * 0.25, ny = dx / l * 0.25;
                if (Inside(m, beams, f.I.Z, mx + nx, my + ny) != Inside(m, beams, f.I.Z, mx - nx, my - ny) && !r._perimeter.Contains(f.Label))
                    r._perimeter.Add(f.Label);
            }
            return r;
        }

        /// <summary>Whether a plan point lies in a floor at level z; a level without floors is taken as the
        /// plan box of its beams.</summary>
        static bool Inside(StructuralModel m, List<Frame> beams, double z, double x, double y)
        {
            var floors = m.Areas.Where(a => a.Kind == "Floor" && a.Points.Count >= 3 && a.Points.All(p => Math.Abs(p.Z - z) < 0.05)).ToList();
            if (floors.Count > 0) return floors.Any(a => AreaDistribution.Inside(a.Points, x, y, 0));
            var ends = beams.Where(f => Math.Abs(f.I.Z - z) < 0.05).SelectMany(f => new[] { f.I, f.J }).ToList();
            return x > ends.Min(p => p.X) && x < ends.Max(p => p.X) && y > ends.Min(p => p.Y) && y < ends.Max(p => p.Y);
        }

        /// <summary>One line per cantilever held by the torsion of beams.</summary>
        public List<string> EquilibriumLines() { return new List<string>(_eqLines); }

        public string PerimeterLabels()
        {
            return _perimeter.Count == 0 ? "-" : string.Join(" ", _perimeter.OrderBy(x => x.Length).ThenBy(x => x, StringComparer.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Beams.Count + " beams: " + _girders + " girders, " + _secondary + " secondary, " + _cantilevers + " cantilevers, "
                + (_free > 0 ? _free + " without a support, " : "") + Beams.Count(b => b.Equilibrium != null) + " with equilibrium torsion, "
                + Beams.Count(b => b.InWall) + " in walls, " + Beams.Count(b => b.Marked) + " marked (NONE/B1), " + _perimeter.Count + " perimeter labels";
        }
    }
}
