/*
 * Builds concrete design sections for columns and beams from model tables, assigns them to frames,
 * and writes rectangular section properties and automatic end offsets back onto those frames. Read
 * parses material strengths, bar diameters and the reinforcing definitions into ColBase and
 * BeamBase, keyed by section name. It then maps frames to those entries and links columns stacked
 * joint to joint. Push replaces each mapped frame's section with a rectangle built from its design
 * entry and then runs AutoOffsets, which only touches frames Read marked as Auto in AutoOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    // Design sections read from the model tables and pushed back onto the frames.
    public class DesignModel
    {
        public readonly StructuralModel M;
        public Dictionary<Frame, ColSec> Col = new Dictionary<Frame, ColSec>();
        public Dictionary<Frame, BeamSec> Beam = new Dictionary<Frame, BeamSec>();
        public Dictionary<Frame, Frame> Lower = new Dictionary<Frame, Frame>();
        public Dictionary<Frame, Frame> Upper = new Dictionary<Frame, Frame>();
        /// <summary>
        /// True only for frames whose offset option reads Auto; frames absent here are skipped by
        /// AutoOffsets.
        /// </summary>
        public Dictionary<Frame, bool> AutoOffset = new Dictionary<Frame, bool>();
        /// <summary>
        /// Keyed case-insensitively by section name, so a later table row with the same name
        /// overwrites an earlier one.
        /// </summary>
        public Dictionary<string, ColSec> ColBase = new Dictionary<string, ColSec>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, BeamSec> BeamBase = new Dictionary<string, BeamSec>(StringComparer.OrdinalIgnoreCase);
        public List<string> Log = new List<string>();
        /// <summary>
        /// Read fills this same dictionary through its local fcByMat alias.
        /// </summary>
        public Dictionary<string, double> MatFc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public DesignModel(StructuralModel m) { M = m; }

        public static DesignModel Read(StructuralModel m, Tables t)
        {
            var dm = new DesignModel(m);
            var fcByMat = dm.MatFc;
            var concrete = t["Material Properties - Concrete Data"];
            foreach (var r in concrete.Rows)
                fcByMat[concrete.S(r, "Material")] = concrete.D(r, "Fc") / 1000;
            var fyByMat = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var rebar = t["Material Properties - Rebar Data"];
            foreach (var r in rebar.Rows) fyByMat[rebar.S(r, "Material")] = rebar.D(r, "Fy") / 1000;
            // Fallback strength is the first positive Fc in enumeration order, or 25 when none is
            // positive.
            double matFc = fcByMat.Values.Where(v => v > 0).DefaultIfEmpty(25).First();
            // Longitudinal fallback is the first Fy between 350 and 550; otherwise it is the
            // largest positive Fy, or 400. For example, Fy values {300, 600} give 600.
            double matFyLong = fyByMat.Values.Where(v => v >= 350 && v <= 550)
                .DefaultIfEmpty(fyByMat.Values.Where(v => v > 0).DefaultIfEmpty(400).Max()).First();
            // Tie fallback is the first Fy between 280 and 420, otherwise the longitudinal
            // fallback.
            double matFyT = fyByMat.Values.Where(v => v >= 280 && v <= 420).DefaultIfEmpty(matFyLong).First();
            var barSize = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            var barTab = t["Reinforcing Bar Sizes"];
            foreach (var r in barTab.Rows) barSize[barTab.S(r, "Name")] = barTab.D(r, "Diameter") * 1000;

            var colRC = t["Frame Section Property Definitions - Concrete Column Reinforcing"];
            foreach (var r in colRC.Rows)
            {
                // Rows naming a section the model lacks are skipped, and only configurations
                // starting with "Rect" become column sections.
                if (!m.Sections.TryGetValue(colRC.S(r, "Name"), out FrameSection secm)) continue;
                if (!colRC.S(r, "Reinforcement Configuration").StartsWith("Rect", StringComparison.OrdinalIgnoreCase)) continue;
                if (!fcByMat.TryGetValue(secm.Mat, out double fcs) || fcs <= 0) fcs = matFc;
                if (!fyByMat.TryGetValue(colRC.S(r, "Longitudinal Bar Material"), out double fyL) || fyL <= 0) fyL = matFyLong;
                if (!fyByMat.TryGetValue(colRC.S(r, "Tie Bar Material"), out double fyT) || fyT <= 0) fyT = matFyT;
                // Unknown bar sizes default to 20 and 10 in the scaled units.
                if (!barSize.TryGetValue(colRC.S(r, "Longitudinal Bar Size"), out double db)) db = 20;
                if (!barSize.TryGetValue(colRC.S(r, "Tie Bar Size"), out double dt)) dt = 10;
                int n3 = (int)colRC.D(r, "Number Bars 3-Dir");
                int n2 = (int)colRC.D(r, "Number Bars 2-Dir");
                double cov = colRC.D(r, "Clear Cover to Ties") * 1000;
                // Edge is the distance from the face to the bar centre. With cover 40, tie 10 and
                // bar 20 it is 40 + 10 + 10 = 60. NBars counts perimeter bars with corners counted
                // once: 4 and 3 bars give 2·7 − 4 = 10.
                dm.ColBase[secm.Name] = new ColSec
                {
                    Name = secm.Name, B = secm.Width * 1000, H = secm.Depth * 1000,
                    Cover = cov, Edge = cov + dt + db / 2,
                    N3 = n3, N2 = n2, NBars = 2 * (n3 + n2) - 4,
                    BarDia = db, BarArea = Capacity.BarArea(db),
                    TieDia = dt, TieSpacing = colRC.D(r, "Tie Bar Spacing") * 1000, FyTie = fyT,
                    Legs2 = (int)colRC.D(r, "Number Ties 2-Dir"), Legs3 = (int)colRC.D(r, "Number Ties 3-Dir"),
                    Designed = colRC.B(r, "Is Designed?"), Fc = fcs, Fy = fyL, Proto = secm.Name
                };
            }
            var beamRC = t["Frame Section Property Definitions - Concrete Beam Reinforcing"];
            foreach (var r in beamRC.Rows)
            {
                if (!m.Sections.TryGetValue(beamRC.S(r, "Name"), out FrameSection secm)) continue;
                if (!fcByMat.TryGetValue(secm.Mat, out double fcs2) || fcs2 <= 0) fcs2 = matFc;
                if (!fyByMat.TryGetValue(beamRC.S(r, "Longitudinal Bar Material"), out double fyL2) || fyL2 <= 0) fyL2 = matFyLong;
                // Beam entries keep only geometry, covers and strengths, with per-material
                // fallbacks as for columns.
                dm.BeamBase[secm.Name] = new BeamSec
                {
                    Name = secm.Name, Proto = secm.Name, B = secm.Width * 1000, H = secm.Depth * 1000,
                    CoverTop = beamRC.D(r, "Top Cover") * 1000, CoverBot = beamRC.D(r, "Bottom Cover") * 1000,
                    Fc = fcs2, Fy = fyL2
                };
            }

            // Links and frames named with the "WC:" prefix are never designed. A beam needs a
            // reinforcing entry and a depth above 50 in the scaled units.
            foreach (var f in m.Frames.Where(x => !x.IsLink && !x.Name.StartsWith("WC:")))
            {
                if (f.IsColumn && dm.ColBase.TryGetValue(f.Sec.Name, out var cs)) dm.Col[f] = cs;
                else if (!f.IsColumn && dm.BeamBase.TryGetValue(f.Sec.Name, out var bs) && bs.H > 50) dm.Beam[f] = bs;
            }

            // When several columns end at one joint, only the first one met becomes the column
            // beneath.
            var underAt = dm.Col.Keys.GroupBy(f => f.J).ToDictionary(g => g.Key, g => g.First());
            foreach (var c in dm.Col.Keys)
                if (underAt.TryGetValue(c.I, out var under)) { dm.Lower[c] = under; dm.Upper[under] = c; }

            var asgn = t["Frame Assignments - End Length Offsets"];
            // ToDictionary throws if two frames share a name.
            var byName = m.Frames.ToDictionary(f => f.Name);
            foreach (var r in asgn.Rows)
                if (byName.TryGetValue(asgn.S(r, "UniqueName"), out var f))
                    dm.AutoOffset[f] = asgn.S(r, "Offset Option").Equals("Auto", StringComparison.OrdinalIgnoreCase);

            dm.Log.Add($"design model: {dm.Col.Count} columns, {dm.Beam.Count} beams, {dm.Lower.Count} chain links");
            return dm;
        }

        /// <summary>
        /// Dimensions are divided by 1000 back to model units, and the frame's current section
        /// supplies material, shape and modifiers.
        /// </summary>
        public static FrameSection ToFrame(ColSec c, FrameSection proto) => Rect(c.Name, proto, c.B / 1000, c.H / 1000);
        public static FrameSection ToFrame(BeamSec b, FrameSection proto) => Rect(b.Name, proto, b.B / 1000, b.H / 1000);

        private static FrameSection Rect(string name, FrameSection proto, double b, double h)
        {
            double a = Math.Max(b, h), c = Math.Min(b, h);
            // Approximate torsion constant of a solid rectangle, with a as the long side and c as
            // the short side. For 0.3 × 0.6: c/a = 0.5, so J = 0.6·0.027·(1/3 − 0.21·0.5·(1 −
            // 0.0625/12)) ≈ 0.00371.
            double j = a * c * c * c * (1.0 / 3 - 0.21 * c / a * (1 - Math.Pow(c / a, 4) / 12));
            return new FrameSection
            {
                Name = name, Mat = proto.Mat, Shape = proto.Shape,
                A = b * h, I33 = b * h * h * h / 12, I22 = h * b * b * b / 12, J = j,
                As2 = 5.0 / 6 * b * h, As3 = 5.0 / 6 * b * h, Depth = h, Width = b,
                Mod = (double[])proto.Mod.Clone()
            };
        }

        public void Push()
        {
            // Each frame's existing section acts as the prototype, so Push must follow Read for
            // the maps to be populated.
            foreach (var kv in Col) kv.Key.Sec = ToFrame(kv.Value, kv.Key.Sec);
            foreach (var kv in Beam) kv.Key.Sec = ToFrame(kv.Value, kv.Key.Sec);
            // Offsets are recomputed after the swap so reaches use the new depths and widths.
            AutoOffsets();
        }

        // Joint reach: for beams, the extent of the columns at the joint along the beam's
        // local 1 axis; for columns, the depth of the beams at the joint above or below.
        public void AutoOffsets()
        {
            var colsAt = new Dictionary<Joint, List<Frame>>();
            var beamsAt = new Dictionary<Joint, List<Frame>>();
            // Every frame is registered at both its end joints, so a joint lists all columns or
            // beams meeting there.
            foreach (var f in M.Frames.Where(x => !x.IsLink))
            {
                var bucket = f.IsColumn ? colsAt : beamsAt;
                foreach (var j in new[] { f.I, f.J })
                {
                    if (!bucket.TryGetValue(j, out var l)) bucket[j] = l = new List<Frame>();
                    l.Add(f);
                }
            }
            foreach (var f in M.Frames.Where(x => !x.IsLink))
            {
                if (!AutoOffset.TryGetValue(f, out bool relevant) || !relevant) continue;
                if (f.IsColumn)
                {
                    f.OffI = BeamReach(f.I, beamsAt, true);
                    f.OffJ = BeamReach(f.J, beamsAt, false);
                }
                else
                {
                    var l1 = new double[3];
                    var l2 = new double[3];
                    var l3 = new double[3];
                    // Only the beam's local 1 axis is used, as the direction along which column
                    // extents are measured.
                    FrameElement.LocalAxes(f, l1, l2, l3);
                    f.OffI = ColumnReach(f.I, l1, colsAt);
                    f.OffJ = ColumnReach(f.J, l1, colsAt);
                }
            }
        }

        private static double ColumnReach(Joint j, double[] dir, Dictionary<Joint, List<Frame>> colsAt)
        {
            if (!colsAt.TryGetValue(j, out var l)) return 0;
            double v = 0;
            foreach (var c in l)
            {
                var cl1 = new double[3];
                var cl2 = new double[3];
                var cl3 = new double[3];
                FrameElement.LocalAxes(c, cl1, cl2, cl3);
                // Projects the column's half-depth on its local 2 axis and half-width on its local
                // 3 axis onto the beam axis. A 0.6-deep column aligned with the beam gives 0.3,
                // and the largest value over all columns at the joint is kept.
                double e = Math.Abs(FrameElement.Dot(cl2, dir)) * c.Sec.Depth / 2
                         + Math.Abs(FrameElement.Dot(cl3, dir)) * c.Sec.Width / 2;
                v = Math.Max(v, e);
            }
            return v;
        }

        private static double BeamReach(Joint j, Dictionary<Joint, List<Frame>> beamsAt, bool up)
        {
            if (!beamsAt.TryGetValue(j, out var l)) return 0;
            double v = 0;
            foreach (var b in l)
            {
                // Beams whose end elevations differ by more than 0.01 are ignored.
                if (Math.Abs(b.I.Z - b.J.Z) > 0.01) continue;
                double hb = b.Sec.Depth;
                int ct = b.Cardinal;
                double above, below;
                // Cardinal points 7–9 put the whole depth above the joint, and 1–3 put it below.
                // Any other value splits it, so a 0.6 beam gives 0.3 each way.
                if (ct >= 7 && ct <= 9) { above = hb; below = 0; }
                else if (ct >= 1 && ct <= 3) { above = 0; below = hb; }
                else { above = below = hb / 2; }
                if (b.JointOffI != null) { above += b.JointOffI[2]; below -= b.JointOffI[2]; }
                v = Math.Max(v, up ? below : above);
            }
            // Clamped so a large offset never yields a negative reach.
            return Math.Max(0, v);
        }
    }
}
