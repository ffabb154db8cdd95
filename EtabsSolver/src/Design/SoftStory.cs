/*
 * Checks each story for soft-story irregularity by measuring its lateral stiffness in X and Y,
 * comparing it with the stories above, and returning a text summary. For each story above the
 * first, Run locks the lateral restraints of the joints below and builds a new Analysis. It solves
 * a 1000 load at the story's heaviest diaphragm and then puts the original restraints back. The
 * stiffness ratios set a level for each direction. When not under ed.4, drift ratios from an
 * existing static seismic result can cancel the finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EtabsSolver.Design;

namespace EtabsSolver.Design
{
    // ══════════════════════════════════════════════════════════════════════════
    // Soft story — the interstory stiffness check of 2800 (ed.4 §1-7-2, ed.3
    // §3-3-2). Stiffness K = F / Δ per story and direction, found by a unit-load
    // solve at the story's diaphragm with every level below held laterally.
    // K / K_above below 0.7 (or K / mean of the three above below 0.8) is soft;
    // below 0.6 (0.7) it is extreme.
    // ══════════════════════════════════════════════════════════════════════════
    public static class SoftStory
    {
        /// <summary>
        /// One result per story; NaN means the direction could not be solved or has no story above
        /// to compare with.
        /// </summary>
        public class Row
        {
            public string Story;
            // index 0 = X, 1 = Y
            public double[] K = { double.NaN, double.NaN };      // MN/m
            public double[] Above = { double.NaN, double.NaN };  // K / K of the story above
            public double[] Avg3 = { double.NaN, double.NaN };   // K / mean of the three stories above
            /// <summary>
            /// Stays 0 for any direction that the comparison loop skips.
            /// </summary>
            public int[] Level = new int[2];                     // 0 regular, 1 soft, 2 extreme
        }

        public static string Run(StructuralModel m, SolverOptions o,
            Dictionary<string, CaseResult> res,
            Analysis an, Spec s, out List<Row> rows)
        {
            // Same check; the overall level is dropped.
            return Run(m, o, res, an, s, out rows, out int lv);
        }

        public static string Run(StructuralModel m, SolverOptions o,
            Dictionary<string, CaseResult> res,
            Analysis an, Spec s, out List<Row> rows, out int level)
        {
            rows = new List<Row>();
            // The first story is skipped because each story needs a level below it, and that level
            // is looked up in the full model list, so it may be an ignored story.
            var stories = m.Stories.Skip(1).Where(x => !s.IsIgnored(x.Name)).ToList();
            for (int i = 0; i < stories.Count; i++)
            {
                var st = stories[i];
                var below = m.Stories[m.Stories.IndexOf(st) - 1];
                var saved = new List<Tuple<Joint, bool[]>>();
                // Under ed.4, every joint at or below the lower level (within 0.01) is locked;
                // otherwise only joints at that elevation are locked.
                foreach (var j in m.JointList.Where(j => s.Ed4
                    ? j.Z < below.Elev + 0.01
                    : Math.Abs(j.Z - below.Elev) < 0.01))
                {
                    // The original array is cloned before X and Y are set, so the finally block
                    // can put it back exactly.
                    saved.Add(Tuple.Create(j, (bool[])j.Restraint.Clone()));
                    j.Restraint[0] = j.Restraint[1] = true;
                }
                // the story's own lateral stiffness, with the levels below locked
                var k = new Row { Story = st.Name };
                try
                {
                    // The analysis is rebuilt after the restraints change, so the solve sees the
                    // locked joints.
                    var an2 = new Analysis(m, o); an2.Prepare();
                    // Picks the diaphragm whose lowest joint lies within 0.01 of the story
                    // elevation, taking the heaviest one if there are several.
                    var d = an2.Diaphs.Where(x => Math.Abs(x.Joints.Min(j => j.Z) - st.Elev) < 0.01)
                        .OrderByDescending(x => x.Mass).FirstOrDefault();
                    if (d != null && d.Eq >= 0)
                    {
                        for (int b = 0; b < 2; b++)
                        {
                            // Solve leaves the displacement in F, which is read back next; for
                            // example, a displacement of 0.02 gives K = 1000 / 0.02 = 50000,
                            // printed as 50.
                            var F = new double[an2.NEq]; F[d.Eq + b] = 1000.0;
                            an2.K.Solve(F);
                            double dd = Math.Abs(F[d.Eq + b]);
                            k.K[b] = dd > 1e-12 ? 1000.0 / dd : double.NaN;
                        }
                    }
                }
                finally { foreach (var t in saved) t.Item1.Restraint = t.Item2; }
                rows.Add(k);
            }

            int lvl = 0;
            // each story's K is compared with the story above and with the mean
            // of the three stories above
            for (int i = 0; i < rows.Count; i++)
                for (int b = 0; b < 2; b++)
                {
                    // Rows run from bottom to top, so the next three rows are the stories above;
                    // the top story has none and stays at level 0.
                    var above = rows.Skip(i + 1).Take(3).Select(r => r.K[b]).ToList();
                    if (double.IsNaN(rows[i].K[b]) || above.Count == 0 || double.IsNaN(above[0])) continue;
                    double r1 = rows[i].K[b] / above[0];
                    double r3 = above.Count == 3 && above.All(v => !double.IsNaN(v))
                        ? rows[i].K[b] / above.Average() : double.NaN;
                    // Comparisons with a NaN r3 are false, so r1 alone decides in that case; for
                    // example, K = 60 against 100 above gives r1 = 0.6, which is soft but not
                    // extreme.
                    int l = r1 < 0.6 || r3 < 0.7 ? 2 : r1 < 0.7 || r3 < 0.8 ? 1 : 0;
                    rows[i].Above[b] = r1; rows[i].Avg3[b] = r3; rows[i].Level[b] = l;
                    lvl = Math.Max(lvl, l);
                }

            // story drift ratio (story drift over story height), X/Y, from the
            // static seismic cases; under ed.3 the soft-story finding is ignored
            // when no lower story's ratio exceeds 1.3 times the story above's
            double maxJump = 0; string jumpAt = "";
            bool haveDrift = true;
            for (int k = 0; k < 2; k++)
            {
                // Uses the first zero-eccentricity, non-drift seismic pattern in this direction
                // and the single-pattern linear static case that applies it; if either is missing,
                // or it has no result, the note cannot apply.
                var pat = m.Seismic.FirstOrDefault(x => x.Dir == k && x.EccSign == 0 && !IsDrift(m, x.Pattern));
                var c = pat == null ? null : m.Cases.Values.FirstOrDefault(cz =>
                    cz.Type == "Linear Static" && cz.Loads.Count == 1
                    && cz.Loads[0].Key.Equals(pat.Pattern, StringComparison.OrdinalIgnoreCase));
                CaseResult r;
                if (c == null || !res.TryGetValue(c.Name, out r)) { haveDrift = false; continue; }
                var drift = new List<double>();
                foreach (var st in stories)
                {
                    var below = m.Stories[m.Stories.IndexOf(st) - 1];
                    // Story drift ratio is the change in diaphragm displacement divided by story
                    // height; LevelU gives 0 for a level with no diaphragm.
                    drift.Add(Math.Abs(LevelU(an, r, st.Elev, k) - LevelU(an, r, below.Elev, k))
                        / (st.Elev - below.Elev));
                }
                // With more than two stories, the loop stops so that the topmost story is never
                // used as the story above.
                int last = stories.Count > 2 ? stories.Count - 3 : stories.Count - 2;
                for (int i = 0; i <= last; i++)
                {
                    // Skips a zero or negative drift above, which avoids dividing by zero.
                    if (drift[i + 1] <= 0) continue;
                    double rr = drift[i] / drift[i + 1];
                    if (rr > maxJump) { maxJump = rr; jumpAt = stories[i].Name + (k == 0 ? " (X)" : " (Y)"); }
                }
            }
            // Cancelled only when not under ed.4, when both directions have drift, and when the
            // largest jump is at most 1.3; for example, 1.25 gives level 0.
            bool ignored = !s.Ed4 && haveDrift && maxJump <= 1.3;
            // Only the returned level is cleared; the rows keep their soft and extreme levels.
            level = ignored ? 0 : lvl;

            var soft = rows.SelectMany(r => Enumerable.Range(0, 2).Where(k => r.Level[k] > 0)
                .Select(k => r.Story + (k == 0 ? " X" : " Y") + (r.Level[k] == 2 ? " extreme" : ""))).ToList();
            // K is divided by 1000 and printed with the invariant culture.
            string both = string.Join(", ", rows.Select(r => r.Story + " " + (r.K[0]/1000).ToString("0", C) + "/" + (r.K[1]/1000).ToString("0", C)));
            if (s.Ed4)
                return "Soft story (2800 ed. 4 §1-7-2-th, K = F/Δ with every level below held, MN/m, X/Y: " + both + "): " + (lvl == 0 ? "none" : string.Join(", ", soft))
                    + (s.LightPenthouses.Count > 0 ? " (light penthouse " + string.Join(", ", s.LightPenthouses) + " part of the roof)" : "") + ".";
            return "Soft story (2800 §3-3-2-th, K = F/Δ in MN/m, X/Y: " + both + "): "
                + (lvl == 0 ? "none" : string.Join(", ", soft) + (ignored
                    ? " — ignored by the note (largest drift jump " + maxJump.ToString("0.00", C) + " ≤ 1.3)"
                    : " — note does not hold (drift jump " + maxJump.ToString("0.00", C) + " at " + jumpAt + ")")) + ".";
        }

        static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// X or Y displacement of the heaviest diaphragm at elevation z, or 0 when there is no
        /// diaphragm or no result for it.
        /// </summary>
        static double LevelU(Analysis an, CaseResult r, double z, int k)
        {
            var d = an.Diaphs.Where(x => Math.Abs(x.Joints.Min(j => j.Z) - z) < 0.01)
                .OrderByDescending(x => x.Mass).FirstOrDefault();
            double[] v;
            return d != null && r.Diaph.TryGetValue(d.Key, out v) ? v[k] : 0;
        }

        /// <summary>
        /// True when the pattern's type contains "Drift" (case-insensitive); an unknown pattern
        /// gives false.
        /// </summary>
        static bool IsDrift(StructuralModel m, string p)
        {
            string t;
            return m.PatternType.TryGetValue(p, out t) && t.IndexOf("Drift", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
