// Wall panels grouped into piers (by pier label, or by shared joints within a
// story) are replaced by one wide column at the section centroid, with
// properties from the straight legs of the pier section, joined to every
// panel joint at its bottom and top level by rigid links.

using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver
{
    public static class WideColumns
    {
        /// <summary>
        /// Key is "label|story". Column is the replacing frame, and Panels are the wall areas it
        /// replaces.
        /// </summary>
        public class Pier { public string Key, Label, Story; public Frame Column; public List<Area> Panels; }
        /// <summary>
        /// D is a unit plan direction, Off the signed offset of the leg's line perpendicular to D,
        /// S0..S1 its extent measured along D, and T its thickness.
        /// </summary>
        class Leg { public double[] D; public double Off, S0, S1, T; }

        /// <summary>
        /// Adds the wide-column sections, frames, rigid links and any new joints to m. It logs one
        /// summary line and then removes every area of kind Wall from m.
        /// </summary>
        public static List<Pier> Build(StructuralModel m, List<string> log)
        {
            var piers = new List<Pier>();
            var walls = m.Areas.Where(a => a.Kind == "Wall" && a.Prop != null).ToList();
            if (walls.Count == 0) return piers;

            var labels = PierLabels(m, walls);
            // MakePier later splits this key on '|' and uses part 0 as the label and part 1 as the
            // story.
            foreach (var grp in walls.GroupBy(a => labels[a] + "|" + a.Story))
            {
                var panels = grp.ToList();
                var pier = MakePier(m, grp.Key, panels, log);
                if (pier != null) piers.Add(pier);
            }
            log.Add("walls: " + walls.Count.ToString() + " panels → " + piers.Count.ToString() + " wide columns");
            m.Areas.RemoveAll(a => a.Kind == "Wall");
            return piers;
        }

        static Dictionary<Area, string> PierLabels(StructuralModel m, List<Area> walls)
        {
            var d = new Dictionary<Area, string>();
            // An empty label or "None", compared case-insensitively, counts as unlabelled.
            foreach (var a in walls)
                if (!string.IsNullOrEmpty(a.Pier) && !a.Pier.Equals("None", StringComparison.OrdinalIgnoreCase)) d[a] = a.Pier;

            // unlabelled panels: connected networks (shared joints) within a story
            var rest = walls.Where(a => !d.ContainsKey(a)).ToList();
            // k runs across all stories, so each auto key is unique throughout the model.
            int k = 0;
            foreach (var grp in rest.GroupBy(a => a.Story))
            {
                var set = new HashSet<Area>(grp);
                while (set.Count > 0)
                {
                    var seed = set.First(); set.Remove(seed);
                    var net = new List<Area> { seed };
                    var q = new Queue<Area>(); q.Enqueue(seed);
                    while (q.Count > 0)
                    {
                        var a = q.Dequeue();
                        // Panels are connected when their Points collections share an element
                        // under default equality. Each dequeued panel is tested against every
                        // panel still unassigned in the story.
                        foreach (var b in set.Where(b => b.Points.Intersect(a.Points).Any()).ToList())
                        {
                            set.Remove(b); net.Add(b); q.Enqueue(b);
                        }
                    }
                    string key = "auto" + (++k).ToString();
                    foreach (var x in net) d[x] = key;
                }
            }
            return d;
        }

        static Pier MakePier(StructuralModel m, string key, List<Area> panels, List<string> log)
        {
            // The pier spans from the lowest to the highest joint over all its panels.
            double z0 = panels.SelectMany(a => a.Points).Min(p => p.Z);
            double z1 = panels.SelectMany(a => a.Points).Max(p => p.Z);
            // A pier less than 0.3 tall returns null, and Build leaves it out.
            if (z1 - z0 < 0.3) return null;

            // each panel is a straight leg along its longest chord; collinear,
            // overlapping panels merge into one leg
            var legs = new List<Leg>();
            foreach (var a in panels)
            {
                var pts = a.Points.Select(p => new[] { p.X, p.Y }).ToList();
                double bs = 0; double[] bw = null, bx = null;
                // Finds the farthest pair of points in plan, which gives the panel's longest
                // chord.
                foreach (var pi in pts) foreach (var pj in pts)
                {
                    double s = Math.Sqrt((pi[0] - pj[0]) * (pi[0] - pj[0]) + (pi[1] - pj[1]) * (pi[1] - pj[1]));
                    if (s > bs) { bs = s; bw = pi; bx = pj; }
                }
                // Panels whose longest chord is under 0.05 give no leg.
                if (bs < 0.05) continue;
                var dir = new[] { (bx[0] - bw[0]) / bs, (bx[1] - bw[1]) / bs };
                // Flips the direction to positive x, or to positive y when it is nearly vertical.
                // This lets parallel panels produce the same direction and a comparable offset
                // sign.
                if (dir[0] < -1e-9 || (Math.Abs(dir[0]) < 1e-9 && dir[1] < 0)) dir = new[] { -dir[0], -dir[1] };
                // Off is the projection onto the normal (-D.y, D.x), and s0/s1 are the chord ends
                // projected onto D. Example: a chord from (0,2) to (4,2) gives D = (1,0), Off = 2
                // and s from 0 to 4.
                double off = -dir[1] * bw[0] + dir[0] * bw[1];
                double s0 = Math.Min(dir[0] * bw[0] + dir[1] * bw[1], dir[0] * bx[0] + dir[1] * bx[1]);
                double s1 = Math.Max(dir[0] * bw[0] + dir[1] * bw[1], dir[0] * bx[0] + dir[1] * bx[1]);
                // A panel joins an existing leg when it is parallel within 1e-3, offset within
                // 0.02, and its range overlaps or lies within 0.02 of the leg. A merged leg widens
                // its range and keeps the larger thickness.
                var lg = legs.FirstOrDefault(l => Math.Abs(l.D[0] * dir[1] - l.D[1] * dir[0]) < 1e-3 && Math.Abs(l.Off - off) < 0.02 && s0 <= l.S1 + 0.02 && s1 >= l.S0 - 0.02);
                if (lg == null) legs.Add(new Leg { D = dir, Off = off, S0 = s0, S1 = s1, T = a.Prop.Thickness });
                else { lg.S0 = Math.Min(lg.S0, s0); lg.S1 = Math.Max(lg.S1, s1); lg.T = Math.Max(lg.T, a.Prop.Thickness); }
            }
            if (legs.Count == 0) return null;

            // area-weighted section centroid
            double A = 0, cx = 0, cy = 0;
            foreach (var lg in legs)
            {
                double Ll = lg.S1 - lg.S0, s = (lg.S0 + lg.S1) / 2;
                // Maps the leg midpoint back to plan as s·D + Off·n; the example leg gives s = 2
                // and the point (2,2).
                double ex = lg.D[0] * s - lg.D[1] * lg.Off, ey = lg.D[1] * s + lg.D[0] * lg.Off;
                A += lg.T * Ll; cx += lg.T * Ll * ex; cy += lg.T * Ll * ey;
            }
            cx /= A; cy /= A;

            // second moments about the centroid, torsion constant of thin legs
            double Ixx = 0, Iyy = 0, Ixy = 0, J = 0;
            foreach (var lg in legs)
            {
                double Ll = lg.S1 - lg.S0, s = (lg.S0 + lg.S1) / 2;
                double al = lg.T * Ll;
                double ex = lg.D[0] * s - lg.D[1] * lg.Off - cx, ey = lg.D[1] * s + lg.D[0] * lg.Off - cy;
                // These sums are second moments of the x and y distances (Σx², Σy², Σxy). Each
                // leg's own along and across moments are rotated by its direction cosines, and the
                // parallel-axis term is added.
                double iAlong = lg.T * Ll * Ll * Ll / 12, iAcross = Ll * lg.T * lg.T * lg.T / 12;
                double c = lg.D[0], sn = lg.D[1];
                double nx = -sn, ny = c;
                Ixx += iAlong * c * c + iAcross * nx * nx + al * ex * ex;
                Iyy += iAlong * sn * sn + iAcross * ny * ny + al * ey * ey;
                Ixy += iAlong * c * sn + iAcross * nx * ny + al * ex * ey;
                // Open thin-walled torsion constant, summing L·t³/3 over the legs.
                J += Ll * lg.T * lg.T * lg.T / 3;
            }

            // principal axes
            double mc = (Ixx + Iyy) / 2;
            double R = Math.Sqrt((Ixx - Iyy) * (Ixx - Iyy) / 4 + Ixy * Ixy);
            // I1 ≥ I2 by Mohr's circle, and theta is the angle of the I1 direction from x.
            // Example: a single leg along x, 4 long and 0.2 thick, gives Ixx ≈ 1.067, Iyy ≈
            // 0.00267, theta = 0 and I1 = 1.067.
            double I1 = mc + R, I2 = mc - R;
            double theta = 0.5 * Math.Atan2(2 * Ixy, Ixx - Iyy);
            var u = new[] { Math.Cos(theta), Math.Sin(theta) };
            var v = new[] { -u[1], u[0] };

            // shear areas: legs parallel to each principal axis
            double As2 = 0, As3 = 0;
            foreach (var lg in legs)
            {
                double al = lg.T * (lg.S1 - lg.S0);
                double cu = lg.D[0] * u[0] + lg.D[1] * u[1];
                double cv = lg.D[0] * v[0] + lg.D[1] * v[1];
                // Each leg adds 5/6 of its area, weighted by cos² of its angle to u for As2 or to
                // v for As3. A leg lying along u counts fully toward As2.
                As2 += 5.0 / 6.0 * al * cu * cu;
                As3 += 5.0 / 6.0 * al * cv * cv;
            }

            // Material and modifiers come from the first panel only.
            var prop = panels[0].Prop;
            var mod = panels[0].Mod ?? prop.Mod;
            var sec = new FrameSection
            {
                Name = "WC_" + key, Mat = prop.Mat, Shape = "WideColumn",
                A = A, I33 = I1, I22 = Math.Max(I2, 1e-6),
                As2 = Math.Max(As2, 1e-4), As3 = Math.Max(As3, 1e-4), J = J,
                Depth = legs.Max(l => l.S1 - l.S0), Width = legs.Max(l => l.T)
            };
            // Builds the eight frame modifiers from panel entries 1,2,2,5,1,1,8,9, so the panel
            // array needs at least ten entries.
            sec.Mod = new[] { mod[1], mod[2], mod[2], mod[5], mod[1], mod[1], mod[8], mod[9] };
            m.Sections[sec.Name] = sec;

            var lab = key.Split('|');
            // NodeAt reuses a joint lying within 0.01 in every coordinate, otherwise it creates a
            // new one.
            var bot = NodeAt(m, cx, cy, z0, lab[1]);
            var top = NodeAt(m, cx, cy, z1, lab[1]);
            // Angle is theta converted to degrees.
            var column = new Frame { Name = "WC:" + key, Label = lab[0], Story = lab[1], I = bot, J = top,
                Sec = sec, IsColumn = true, Angle = theta * 180 / Math.PI };
            m.Frames.Add(column);

            // The link stiffnesses scale from the column, 100·A for areas and 1000·max(1, I1) for
            // bending and torsion.
            var linkSec = new FrameSection { Name = "LINK_" + key, Mat = prop.Mat, Shape = "RigidLink",
                A = 100 * A, I33 = 1000 * Math.Max(1, I1), I22 = 1000 * Math.Max(1, I1), J = 1000 * Math.Max(1, I1), As2 = 100 * A, As3 = 100 * A };
            linkSec.Mod = new[] { 1.0, 1, 1, 1, 1, 1, 0, 0 };
            m.Sections[linkSec.Name] = linkSec;

            // rigid links from the column end to every panel joint at that level
            foreach (var z in new[] { z0, z1 })
            {
                var joint = z == z0 ? bot : top;
                // Distinct drops joints that panels share, so each panel joint within 0.01 of the
                // level gets one link.
                foreach (var p in panels.SelectMany(a => a.Points).Where(p => Math.Abs(p.Z - z) < .01).Distinct())
                {
                    // When NodeAt reused a panel joint as the column end, no zero-length link is
                    // made to it.
                    if (p == joint) continue;
                    m.Frames.Add(new Frame { Name = "WL:" + key + ":" + p.Name, Label = "link", Story = lab[1], I = joint, J = p,
                        Sec = linkSec, IsColumn = false, IsLink = true });
                }
            }
            return new Pier { Key = key, Label = lab[0], Story = lab[1], Column = column, Panels = panels };
        }

        static Joint NodeAt(StructuralModel m, double x, double y, double z, string story)
        {
            var hit = m.JointList.FirstOrDefault(p => Math.Abs(p.X - x) < 0.01 && Math.Abs(p.Y - y) < 0.01 && Math.Abs(p.Z - z) < 0.01);
            if (hit != null) return hit;
            // The name and Index both come from the list count before the add, so Index equals the
            // joint's position in JointList.
            var j = new Joint { Name = "WN" + m.JointList.Count.ToString(), X = x, Y = y, Z = z, Story = StoryAtZ(m, z, story), Index = m.JointList.Count };
            m.Joints[j.Name] = j; m.JointList.Add(j);
            return j;
        }

        static string StoryAtZ(StructuralModel m, double z, string fallback)
        {
            // Uses the first story whose elevation lies within 0.01 of z, otherwise the pier's own
            // story.
            var s = m.Stories.FirstOrDefault(x => Math.Abs(x.Elev - z) < 0.01);
            return s == null ? fallback : s.Name;
        }
    }
}
