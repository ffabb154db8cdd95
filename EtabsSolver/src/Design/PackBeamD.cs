/*
 * Picks one bar diameter per group of beams that share a story and a grid line, sizes top and
 * bottom bar counts with it, and turns those counts into effective depths. AddOthers can append
 * horizontal frames from the model as extra Beam records before Assign runs. Assign groups the
 * beams, votes on a diameter from each beam's Preferred size and raises it until every beam in the
 * group fits in two rows. Count, RowCap and Rows are shared by the voting, the two-row check and
 * the final counts, so the same spacing rules drive all three. Single applies the same sizing to
 * one beam without grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    // Assigns one bar size per grid line for beams, then settles effective depth.
    public static class PackBeamD
    {
        /// <summary>
        /// Input and output record: B, H, the coordinates and the steel areas are read, and Assign
        /// writes Db, NTop, NBot, DTop and DBot; AddOthers fills lengths as model values times
        /// 1000.
        /// </summary>
        public class Beam
        {
            public object Key;
            public string Story;
            public double B, H, AsTop, AsBot;
            public double X1, Y1, X2, Y2;
            public int Db, NTop, NBot;
            public double DTop, DBot;
        }

        private const double Agg = 20;
        private const double MaxSpacing = 200;
        private static readonly int[] Candidates = { 14, 16, 18, 20, 22, 25 };
        private const double GridTol = 100;
        private const double RowGap = 25;

        // Minimum clear spacing from bar size, row gap and aggregate.
        private static double MinClear(int d)
        {
            // With Agg = 20 the aggregate term is 26.6, which is larger than every candidate size
            // and RowGap, so every listed bar gets 26.6 clear spacing.
            return Math.Max(d, Math.Max(RowGap, 1.33 * Agg));
        }

        private static double Avail(double b, double cover, double tie)
        {
            return b - 2 * cover - 2 * tie;
        }

        // Bars that fit in one row.
        private static int RowCap(double b, int d, double cover, double tie)
        {
            double avail = Avail(b, cover, tie);
            if (avail <= d) return 1;
            double minClear = MinClear(d);
            // Example: b = 300, cover = 40, tie = 10 gives avail = 200; for d = 16, (200 + 26.6) /
            // (16 + 26.6) = 5.32, so 5 bars fit in one row.
            return Math.Max(1, (int)Math.Floor((avail + minClear) / (d + minClear)));
        }

        // Bar count for both demand and maximum spacing.
        private static int Count(double As, double b, int d, double cover, double tie)
        {
            double avail = Avail(b, cover, tie);
            // The spacing rule sets a minimum count. With avail = 200 and d = 16, ceil(400 / 216)
            // = 2; As = 800 needs ceil(800 / 201.1) = 4; the larger value, 4, is returned, and
            // never fewer than 2.
            int maxByWidth = avail <= d ? 2 : Math.Max(2, (int)Math.Ceiling((avail + MaxSpacing) / (d + MaxSpacing)));
            int need = As > 0 && !double.IsNaN(As) ? (int)Math.Ceiling(As / (Math.PI * d * d / 4)) : 0;
            return Math.Max(2, Math.Max(need, maxByWidth));
        }

        private static int Rows(double As, double b, int d, double cover, double tie)
        {
            // Example: 4 bars over a row capacity of 5 gives 1 row; 7 bars gives 2 rows.
            return (int)Math.Ceiling(Count(As, b, d, cover, tie) / (double)Math.Max(1, RowCap(b, d, cover, tie)));
        }

        // Smallest size that fits in one row; else in two rows.
        private static int Preferred(Beam x, double cover, double tie)
        {
            // The larger face governs, so the chosen size covers both top and bottom steel;
            // missing or NaN areas count as zero.
            double As = Math.Max(Safe(x.AsTop), Safe(x.AsBot));
            foreach (int d in Candidates)
                if (Count(As, x.B, d, cover, tie) <= RowCap(x.B, d, cover, tie))
                    return d;
            foreach (int d in Candidates)
                if (Rows(As, x.B, d, cover, tie) <= 2) return d;
            return Candidates[Candidates.Length - 1];
        }

        private static double Safe(double v)
        {
            return v > 0 && !double.IsNaN(v) ? v : 0;
        }

        // Effective depth; a second row lowers the centroid by half a bar and gap.
        public static double Depth(double b, double h, int n, int db, double cover, double tie)
        {
            double d = h - cover - tie - db / 2.0;
            // If cover, tie and half a bar exceed the section height, the full height is used
            // instead.
            if (d <= 0) d = h;
            if (n > 1 && db > 0)
            {
                double minClear = Math.Max(db, Math.Max(RowGap, 1.33 * Agg));
                int cap = (int)Math.Floor((Avail(b, cover, tie) + minClear) / (db + minClear));
                // Only counts beyond one row move the centroid. Example: h = 500, cover 40, tie
                // 10, db 16 gives 442; 6 bars over a capacity of 5 subtract (16 + 25) / 2 = 20.5,
                // giving 421.5.
                if (cap >= 2 && n > cap) d -= (db + RowGap) / 2.0;
            }
            return d > 0 ? d : h;
        }

        // Beams on one grid line share the diameter.
        public static void Assign(IList<Beam> beams, double cover, double tie, int userDia = 0)
        {
            var groups = new Dictionary<string, List<Beam>>();
            foreach (Beam x in beams)
            {
                double ax1 = GridFixed ? x.Y1 : 0;
                double ax2 = GridFixed ? x.Y2 : 0;
                // A beam whose X ends are within 1 runs along Y and is keyed by its mean X.
                // Otherwise, matching Y ends make it an X line keyed by its mean Y. Coordinates
                // are binned by GridTol, so X = 6000 gives bin 60. A beam on neither axis gets its
                // own key.
                string axis = Math.Abs(x.X1 - x.X2) < 1 ? "Y" : Math.Abs(ax1 - ax2) < 1 ? "X" : null;
                string key = axis == null
                    ? ("SOLO|" + groups.Count + "|" + x.GetHashCode())
                    : x.Story + "|" + axis + "|" + (long)Math.Round(((axis == "X" ? (ax1 + ax2) / 2 : (x.X1 + x.X2) / 2) / GridTol));
                List<Beam> list;
                if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<Beam>();
                list.Add(x);
            }
            foreach (var g in groups.Values)
            {
                int d = userDia;
                if (d <= 0)
                {
                    // The most common preferred size wins, and a tie goes to the smaller diameter.
                    var votes = g.Select(x => Preferred(x, cover, tie)).GroupBy(v => v)
                        .Select(v => new { d = v.Key, n = v.Count() }).OrderByDescending(v => v.n).ThenBy(v => v.d).ToList();
                    d = votes.Count > 0 ? votes[0].d : 16;
                    // From the voted size up, take the first that keeps every beam within two rows.
                    int i = Math.Max(0, Array.IndexOf(Candidates, d));
                    // Start from the largest size so it remains the answer when no candidate keeps
                    // every beam within two rows.
                    d = Candidates[Candidates.Length - 1];
                    for (; i < Candidates.Length; i++)
                    {
                        int c = Candidates[i];
                        if (g.All(x => Rows(Math.Max(Safe(x.AsTop), Safe(x.AsBot)), x.B, c, cover, tie) <= 2)) { d = c; break; }
                    }
                }
                foreach (Beam x in g)
                {
                    x.Db = d;
                    // A non-zero userDia skips the vote and the two-row search, but counts and
                    // depths are still computed per face with that size.
                    x.NTop = Count(Safe(x.AsTop), x.B, d, cover, tie);
                    x.NBot = Count(Safe(x.AsBot), x.B, d, cover, tie);
                    x.DTop = Depth(x.B, x.H, x.NTop, d, cover, tie);
                    x.DBot = Depth(x.B, x.H, x.NBot, d, cover, tie);
                }
            }
        }

        // Adds horizontal beams that are not in the list yet.
        public static void AddOthers(IList<Beam> list, StructuralModel m, HashSet<Frame> have, Func<Frame, double[]> asOf = null)
        {
            foreach (Frame f in m.Frames.Concat(m.NullLines))
            {
                if (f.IsColumn || f.IsLink || have.Contains(f) || f.Sec == null ||
                    f.Sec.Width <= 0 || f.Sec.Depth <= 0) continue;
                // Only frames whose ends lie at the same elevation, within 0.001, count as beams.
                if (Math.Abs(f.I.Z - f.J.Z) > 0.001) continue;
                double[] r = asOf != null ? asOf(f) : null;
                // When a lookup is supplied, a frame it returns null for is skipped; otherwise
                // r[0] is top steel and r[1] bottom steel.
                if (asOf != null && r == null) continue;
                list.Add(new Beam { Key = null, Story = f.Story, B = f.Sec.Width * 1000, H = f.Sec.Depth * 1000,
                    AsTop = r != null ? r[0] : 0, AsBot = r != null ? r[1] : 0,
                    X1 = f.I.X * 1000, Y1 = f.I.Y * 1000, X2 = f.J.X * 1000, Y2 = f.J.Y * 1000 });
            }
        }

        // Depths for a single beam without grid grouping.
        public static void Single(double b, double h, double asTop, double asBot, double cover, double tie,
            out double dTop, out double dBot)
        {
            // Uses the beam's own preferred size in place of a group vote.
            int d = Preferred(new Beam { B = b, H = h, AsTop = asTop, AsBot = asBot }, cover, tie);
            dTop = Depth(b, h, Count(Safe(asTop), b, d, cover, tie), d, cover, tie);
            dBot = Depth(b, h, Count(Safe(asBot), b, d, cover, tie), d, cover, tie);
        }

        /// <summary>
        /// Both switches are read once when the type is first used; On is false only when the
        /// variable equals "0".
        /// </summary>
        public static bool On = Environment.GetEnvironmentVariable("DELTA_BEAM_D_PACK") != "0";
        public static bool GridFixed = Environment.GetEnvironmentVariable("DELTA_BEAM_D_GRID") != "old";
    }
}
