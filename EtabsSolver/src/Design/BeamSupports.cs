using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    /// <summary>
    /// What a beam is ACTUALLY bearing on, read from the model, and the span divisor that follows from it:
    ///
    ///   * supported at one end only: CANTILEVER — L/8.
    ///   * supported at both ends and continuous past both: L/21.
    ///   * supported at both ends and continuous past one: L/18.5.
    ///   * supported at both ends, continuous past neither: SIMPLE — L/16.
    ///   * supported at neither end: SIMPLE — L/16, noted.
    ///
    /// The span is that of the whole line of collinear pieces the beam belongs to.
    /// </summary>
    public class BeamSupports
    {
        /// <summary>
        /// Distance, in model length units, within which a column top counts as at a joint's level
        /// and a piece counts as passing across a joint.
        /// </summary>
        public const double Tol = 0.020;
        /// <summary>
        /// About 0.985. Plan directions whose absolute cosine reaches this are treated as one line,
        /// so a piece drawn end to start still matches.
        /// </summary>
        static readonly double ParallelCos = Math.Cos(10.0 * Math.PI / 180.0);

        public class End
        {
            public Joint Point;

            public bool Supported;      // something definite at this end: a column, a wall, a restrained joint
            public bool Continuous;     // an F/F that keeps going beyond this end, collinear

            public List<Frame> ColumnsBelow = new List<Frame>();   // carrying the deck — the designer's frame
            public List<Frame> ColumnsAbove = new List<Frame>();   // continuous beyond — not carrying
            public List<Frame> Beams = new List<Frame>();          // everything met there, for the record
            public List<Frame> SupportBeams = new List<Frame>();   // the beams carrying the level / transferring
        }

        public class Result
        {
            public Frame Beam;
            public End A, B;
            public List<Frame> Chain = new List<Frame>();     // the line of collinear pieces, end to end;
            public double Span;                     // of the whole chain, not of the piece we were handed:
            public double   Divisor;                // the designer designs the longest it passes, so
            public string   Type;                   // a broken-up beam and its single twin agree with it
            public string  Note = "";
            /// <summary>
            /// True when exactly one end bears on something. With neither end supported this is
            /// false, and the beam is classed as simple.
            /// </summary>
            public bool Cantilever => A.Supported != B.Supported;
            /// <summary>
            /// Meaningful only when Cantilever is true. With neither end supported it returns B.
            /// </summary>
            public End Root => A.Supported ? A : B;   // the bearing end of a cantilever
        }

        /// <summary>Everything held for one solve of one model. Keyed by the model INSTANCE, not its name:
        /// two models can carry the same name and still be different models.</summary>
        static BeamSupports _last;
        public static BeamSupports Of(StructuralModel m)
        {
            // Only the most recent model is held. Asking for another instance discards the cached
            // results and reruns the anchoring passes.
            if (_last == null || !ReferenceEquals(_last._m, m)) _last = new BeamSupports(m);
            return _last;
        }

        readonly StructuralModel _m;
        readonly List<Frame> _all;
        readonly Dictionary<Joint, List<Frame>> _at = new Dictionary<Joint, List<Frame>>();
        readonly List<Joint[]> _walls;
        readonly HashSet<Frame> _anchored = new HashSet<Frame>();   // pieces of a line that bears on a support at both ends
        readonly Dictionary<Frame, Result> _cache = new Dictionary<Frame, Result>();

        BeamSupports(StructuralModel m)
        {
            _m = m;

            // Links and frames named with the "WC:" prefix take no part in probes, chains or
            // anchoring.
            _all = m.Frames.Where(f => !f.IsLink && !f.Name.StartsWith("WC:")).ToList();
            foreach (var f in _all)
                foreach (var j in new[] { f.I, f.J })
                {
                    List<Frame> l;
                    // Frames are indexed by end joint using Joint equality. Coincident joints that
                    // do not compare equal are found only by the distance scan in Probe.
                    if (!_at.TryGetValue(j, out l)) _at[j] = l = new List<Frame>();
                    l.Add(f);
                }

            // Walls with fewer than three points are ignored.
            _walls = m.Areas.Where(a => a.Kind == "Wall" && a.Points.Count >= 3)
                            .Select(a => a.Points.ToArray()).ToList();

            // Must run last, because Analyze reads _at and _walls.
            Anchor();
        }

        static double Sq(double v) => v * v;
        /// <summary>
        /// Z is ignored, so a vertical member has a plan length of 0.
        /// </summary>
        static double Plan(Frame f) => Math.Sqrt(Sq(f.J.X - f.I.X) + Sq(f.J.Y - f.I.Y));

        /// <summary>A brace (a non-column whose rise exceeds a tenth of its plan length) carries axial load and
        /// no bending, and is not something a beam frames into. Decided by which way the member lies.</summary>
        static bool Brace(Frame f) => !f.IsColumn && Math.Abs(f.J.Z - f.I.Z) > 0.1 * Plan(f);

        static Joint Top(Frame c) => c.I.Z >= c.J.Z ? c.I : c.J;

        /// <summary>
        /// Assumes p is one of f's ends; for any other joint it returns I.
        /// </summary>
        static Joint Other(Frame f, Joint p) => f.I == p ? f.J : f.I;

        // ------------------------------------------------------------------
        // Collinearity: two frames form ONE line when their plan directions lie within 10° of each other.
        // ------------------------------------------------------------------

        static double SegDist(Joint p, Joint a, Joint b, out double t)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double len2 = dx * dx + dy * dy + dz * dz;
            // t is the unclamped projection and is handed back as such. The distance uses the
            // clamped value, so it is measured to the nearer end when t falls outside 0..1.
            t = len2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy + (p.Z - a.Z) * dz) / len2 : 0;
            double tc = Math.Max(0, Math.Min(1, t));
            return Math.Sqrt(Sq(p.X - a.X - tc * dx) + Sq(p.Y - a.Y - tc * dy) + Sq(p.Z - a.Z - tc * dz));
        }

        static bool Collinear(Frame a, Frame b)
        {
            double ax = a.J.X - a.I.X, ay = a.J.Y - a.I.Y;
            double bx = b.J.X - b.I.X, by = b.J.Y - b.I.Y;
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            // Pieces with no plan length, such as vertical columns, are never collinear with
            // anything.
            return la > 1e-6 && lb > 1e-6 && Math.Abs(ax * bx + ay * by) / (la * lb) >= ParallelCos;
        }

        // ------------------------------------------------------------------
        // A joint is on a wall when it lies within the wall's height and within 5 cm, in plan, of the
        // wall's longest chord. A wall is a bearing.
        // ------------------------------------------------------------------
        bool OnWall(Joint p)
        {
            foreach (var w in _walls)
            {
                // The level test runs against the wall's lowest and highest points, widened by
                // Tol.
                if (p.Z < w.Min(q => q.Z) - Tol || p.Z > w.Max(q => q.Z) + Tol) continue;

                Joint a = w[0], b = w[0];
                double best = -1;
                foreach (var u in w) foreach (var v in w)
                    {
                        double lv = Sq(u.X - v.X) + Sq(u.Y - v.Y);
                        if (lv > best) { best = lv; a = u; b = v; }
                    }
                // All the wall's points coincide in plan, so there is no chord to test against.
                if (best <= 0) continue;
                double wx = b.X - a.X, wy = b.Y - a.Y;
                double tt = ((p.X - a.X) * wx + (p.Y - a.Y) * wy) / best;
                tt = Math.Max(0, Math.Min(1, tt));
                // Plan distance only, with a fixed 0.05 that is independent of Tol.
                if (Math.Sqrt(Sq(p.X - a.X - tt * wx) + Sq(p.Y - a.Y - tt * wy)) <= 0.05) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------

        /// <summary>Look at the joint from the side the beam is not on: what does it rest on?</summary>
        End Probe(Frame beam, Joint p, HashSet<Frame> chain)
        {
            var e = new End { Point = p };
            bool collinear = false;
            var seen = new HashSet<Frame>();

            // Met at the joint itself OR passing across it somewhere along their length.
            Action<Frame, bool> met = (g, through) =>
            {
                // Pieces of the beam's own line are never counted as its support. Each frame is
                // weighed once, whether it ends at the joint or passes across it.
                if (chain.Contains(g) || Brace(g) || !seen.Add(g)) return;

                if (g.IsColumn)
                {
                    // A column whose top is at this level carries the joint; one passing through it both
                    // carries it and continues above.
                    bool below = through || Top(g) == p || Math.Abs(Top(g).Z - p.Z) <= Tol;
                    if (below) { e.ColumnsBelow.Add(g); e.Supported = true; }
                    if (through || !below) e.ColumnsAbove.Add(g);
                }
                else
                {
                    e.Beams.Add(g);
                    // A collinear piece means the line goes on. It returns before the anchored
                    // test, so a collinear neighbour never serves as a support beam.
                    if (Collinear(beam, g)) { collinear = true; return; }

                    // Only a beam that is ITSELF supported at both ends can serve as a support beam.
                    if (_anchored.Contains(g)) { e.Supported = true; e.SupportBeams.Add(g); }
                }
            };

            List<Frame> at;
            if (_at.TryGetValue(p, out at))
                foreach (var g in at) if (g != beam) met(g, false);

            // A piece passing within Tol of the joint rather than having it as one of its ends.
            foreach (var g in _all)
            {
                double tv;
                if (g == beam || chain.Contains(g) || seen.Contains(g) || g.I == p || g.J == p) continue;
                if (SegDist(p, g.I, g.J, out tv) > Tol) continue;
                double Lg = g.Length;
                // Through only when the joint is more than Tol from both of g's ends. For example,
                // a 3.0 piece with tv = 0.5 is 1.5 from each end, so it passes through.
                met(g, tv * Lg > Tol && (1 - tv) * Lg > Tol);
            }
            // A joint restrained in translation, or lying on a wall, is a support.
            if (p.Restraint[0] || p.Restraint[1] || p.Restraint[2] || OnWall(p)) e.Supported = true;

            // Continuous needs a support as well. At an unsupported joint a collinear piece makes
            // Walk carry on instead.
            e.Continuous = e.Supported && collinear;
            return e;
        }

        /// <summary>Walk along a line of collinear pieces from joint p, adding each piece passed to the chain,
        /// until a joint that is supported (a column, a wall, a restrained joint) or the end of the line.</summary>
        End Walk(Frame beam, Joint p, List<Frame> chain, HashSet<Frame> set)
        {
            Frame cur = beam;
            // Bounds the walk at 100 pieces. After that, the joint reached is probed as it stands.
            for (int guard = 0; guard < 100; guard++)
            {
                var e = Probe(beam, p, set);
                if (e.Supported) return e;

                List<Frame> at;
                Frame onward = null;
                if (_at.TryGetValue(p, out at))
                    onward = at.FirstOrDefault(g => g != cur && !g.IsColumn && !Brace(g)
                                                    && !set.Contains(g) && Collinear(beam, g));
                // No collinear piece goes on: the line ends here.
                if (onward == null) return e;
                chain.Add(onward); set.Add(onward);
                cur = onward;
                p = Other(onward, p);
            }
            return Probe(beam, p, set);
        }

        Result Analyze(Frame b)
        {
            var r = new Result { Beam = b };
            r.Chain.Add(b);
            var set = new HashSet<Frame> { b };
            var ea = Walk(b, b.I, r.Chain, set);
            var eb = Walk(b, b.J, r.Chain, set);

            r.A = Probe(b, ea.Point, set);
            r.B = Probe(b, eb.Point, set);
            // Sum of plan lengths, e.g. pieces of 4.0 and 2.5 give a span of 6.5.
            r.Span = r.Chain.Sum(Plan);
            return r;
        }

        /// <summary>
        /// Marks every piece of a line that is supported at both ends as anchored, so that it can serve as a
        /// support beam for others. Repeated until a pass adds nothing.
        /// </summary>
        void Anchor()
        {
            bool changed = true;
            // A secondary beam bearing on beams anchored in one pass can become anchored in the
            // next. Passes stop at 50 or when a pass adds nothing.
            for (int pass = 0; changed && pass < 50; pass++)
            {
                changed = false;
                foreach (var f in _all)
                {
                    if (f.IsColumn || Brace(f) || Plan(f) < 1e-6) continue;
                    if (_anchored.Contains(f)) continue;
                    var r = Analyze(f);
                    if (r.A.Supported && r.B.Supported)
                    {
                        // Every piece of the line is marked, including pieces with no support at
                        // either of their own ends. Nothing is ever removed.
                        foreach (var g in r.Chain) _anchored.Add(g);
                        changed = true;
                    }
                }
            }
        }

        public Result For(Frame b)
        {
            Result r;
            if (_cache.TryGetValue(b, out r)) return r;

            // Columns, braces and members with no plan length cache and return null.
            if (b.IsColumn || Brace(b) || Plan(b) < 1e-6) return _cache[b] = null;

            r = Analyze(b);

            int cont = (r.A.Continuous ? 1 : 0) + (r.B.Continuous ? 1 : 0);
            if (r.Cantilever)
            {
                r.Divisor = 8; r.Type = "cantilever";
            }
            else if (!r.A.Supported)
            {
                // Neither end bears on anything definite.
                r.Divisor = 16; r.Type = "simple"; r.Note = "no end on a definite support";
            }
            else if (cont == 2) { r.Divisor = 21; r.Type = "both ends continuous"; }
            else if (cont == 1) { r.Divisor = 18.5; r.Type = "one end continuous"; }
            else                { r.Divisor = 16; r.Type = "simple"; }

            // Appended after the type note, e.g. "no end on a definite support; span of 3
            // collinear pieces".
            if (r.Chain.Count > 1) r.Note = (r.Note.Length > 0 ? r.Note + "; " : "") + "span of " + r.Chain.Count + " collinear pieces";

            return _cache[b] = r;
        }
    }
}
