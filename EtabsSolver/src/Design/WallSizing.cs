/*
 * Sizes shear-wall thickness iteratively on the 50 % model. Each step of Run re-analyses the
 * design model and checks every pier with WallControls.Check50. Each failing pier then gets the
 * next thicker section of its own material and modelling, and Cascade keeps every story at least
 * as thick as the thickest story above it. On a scratch sheet during the "start" pass, once
 * nothing fails or nothing can grow, up to three Thin rounds try one step thinner where the last
 * results leave room. The reporting methods find changed areas by comparing each area's current
 * section object with the one captured in the constructor. The reasons, the thinned and frozen
 * sets, Created and Log are shared by all of these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EtabsSolver.Design
{
    /// <summary>
    /// شیردیوار: اندازه‌گذاریِ ضخامت روی مدلِ ۵۰ درصد (WallControls.Wall50) — هر pier که در
    /// این مدل آرماتورِ بیش از ۴ درصد یا V &gt; φV_max لازم داشته باشد، یک پله ضخیم‌ترِ همان جنس
    /// و مدل‌سازی می‌گیرد؛ بقیه دست‌نخورده می‌مانند. طراحیِ نهاییِ دیوار را ETABS انجام می‌دهد.
    /// هیچ دیواری نازک‌تر از طبقه‌ی بالای خود نمی‌شود.
    /// </summary>
    public class WallSizing
    {
        private readonly StructuralModel M;
        private readonly Tables T;
        private readonly Spec S;
        private readonly Combos Cb;
        private readonly DesignModel Dm;
        private readonly SolverOptions O;
        /// <summary>
        /// Each shear-wall area mapped to the section it had at construction; reports treat an area
        /// as changed when its current Prop is a different object from this one.
        /// </summary>
        private readonly Dictionary<Area, AreaProp> _input;
        public StringBuilder Log = new StringBuilder();

        /// <summary>
        /// Analyses keeps adding up across Run calls, while MaxSteps caps the steps of a single
        /// Run.
        /// </summary>
        public int Analyses, MaxSteps = 8;
        public double Seconds;
        public List<WallControls.Pier50> Last = new List<WallControls.Pier50>();
        /// <summary>
        /// Emptied at the start of every Run; holds the piers for which Next found no thicker
        /// section.
        /// </summary>
        public readonly List<string> Capped = new List<string>();
        public readonly Dictionary<string, AreaProp> Created = new Dictionary<string, AreaProp>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a section built by Step to the name of the section it was copied from, used only in
        /// Register's log line.
        /// </summary>
        private readonly Dictionary<AreaProp, string> _protoOf = new Dictionary<AreaProp, string>();
        public string PDeltaNote;
        /// <summary>
        /// Reason per "pier|story" key: the first thickening reason is kept, but a thinning reason
        /// always overwrites it.
        /// </summary>
        private readonly Dictionary<string, string> _why = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys that Thin has thinned at least once; Set freezes such a key if it is later
        /// thickened again.
        /// </summary>
        private readonly HashSet<string> _thinned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Frozen keys are skipped by Thin, so a pier that had to grow back after thinning is never
        /// thinned again.
        /// </summary>
        private readonly HashSet<string> _frozenW = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts thinning rounds across all Run calls; Run allows at most three.
        /// </summary>
        private int _thinRounds;

        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        /// <summary>نردبان ضخامتِ دیوارِ رایج (m): پله‌هایی که در مدل نیستند تازه ساخته می‌شوند.</summary>
        public static readonly double[] Ladder = new[] { 0.20, 0.25, 0.30, 0.35 };

        public WallSizing(StructuralModel m, Tables t, Spec s, Combos cb, DesignModel dm, SolverOptions o)
        {
            M = m; T = t; S = s; Cb = cb; Dm = dm; O = o;
            _input = m.Areas.Where(WallControls.IsShearWall).ToDictionary(a => a, a => a.Prop);
        }

        public bool HasWalls { get { return _input.Count > 0; } }

        /// <summary>
        /// Returns the number of thickenings and hierarchy changes made in this call; thinnings are
        /// not counted, and a model without shear walls returns 0 at once.
        /// </summary>
        public int Run(string pass)
        {
            if (!HasWalls) return 0;
            var sw = Stopwatch.StartNew();
            var total = 0;
            Capped.Clear();
            for (var step = 1; step <= MaxSteps; step++)
            {
                Dm.Push();                              // یک آنالیز، همه دیوارها با هم
                var verify = new WallControls(M, T, S, Cb, Dm, O);
                Last = verify.Check50();
                Analyses += 2 + verify.Analyses50;
                // Logs the P-delta note only when it differs from the previous step, so a repeated
                // note is written once.
                if (verify.PDeltaNote != null && verify.PDeltaNote != PDeltaNote)
                    Say("   " + verify.PDeltaNote);
                PDeltaNote = verify.PDeltaNote;
                var bad = Last.Where(p => p.Fails).ToList();
                Say("walls " + pass + " step " + step + ": " + bad.Count + " of " + Last.Count + " shear piers over a limit"
                    + (bad.Count > 0 ? " — " + string.Join("; ", bad.Select(p => p.Label + "/" + p.Story + " t " + (p.T * 1000).ToString("0", C) + " " + p.Why)) : ""));
                if (bad.Count == 0)
                {
                    // نازک‌کاری (فقط ورقِ موقت، مرحله‌ی start، حداکثر سه دور)
                    if (!S.Scratch || pass != "start" || _thinRounds >= 3) break;
                    _thinRounds++;
                    if (Thin() <= 0) break;
                    // Goes to the next step so the thinned walls are re-analysed and re-checked;
                    // if Thin changed nothing, the loop stops instead.
                    continue;
                }

                var grew = 0;
                foreach (var p in bad)
                {
                    var np = Next(p.Areas, p.T);
                    // A pier with no thicker candidate keeps its section and is only recorded as
                    // capped.
                    if (np == null) { Capped.Add(p.Label + "/" + p.Story + " (" + p.Why + ", no thicker wall section in the model)"); continue; }
                    Set(p.Label, p.Story, p.Areas, np, "50 % model: " + p.Why);
                    grew++;
                }
                // Runs after the thickening so a story that grew above pushes the same section
                // down onto thinner stories below.
                grew += Cascade();
                total += grew;
                // Zero growth means every failing pier is capped; on the scratch sheet a thinning
                // round may still change other piers before the next step.
                if (grew == 0)
                {
                    Say("   no thicker wall section left: " + string.Join("; ", Capped));
                    if (!S.Scratch || pass != "start" || _thinRounds >= 3) break;
                    _thinRounds++;
                    if (Thin() <= 0) break;
                }
            }
            Seconds += sw.Elapsed.TotalSeconds;
            return total;
        }

        /// <summary>پله‌ی ضخیم‌ترِ بعدی از مقطع‌های مدل و نردبانِ ضخامت‌ها، با همان ماده و
        /// مدل‌سازی؛ مقطعِ تازه در مدل ثبت می‌شود.</summary>
        private AreaProp Next(List<Area> areas, double t) { return Step(areas, t, true); }

        /// <param name="register"><b>false</b> = فقط نمونه‌ی تازه ساخته می‌شود و در مدل
        /// ثبت نمی‌شود (نازک‌کاری پله‌ی نازک‌ترِ بعدی را می‌سنجد و فقط اگر بگنجد ثبت می‌کند).</param>
        private AreaProp Step(List<Area> areas, double t, bool up, bool register = true)
        {
            // The reference section is the thickest one among the panels; its material and
            // modelling define the family searched.
            var cur = areas.Select(a => a.Prop).Where(p => p != null).OrderByDescending(p => p.Thickness).First();
            // The family holds the model's "Wall" sections whose material and modelling match the
            // reference, ignoring case.
            Func<AreaProp, bool> same = p => p.Type == "Wall" && string.Equals(p.Mat, cur.Mat, StringComparison.OrdinalIgnoreCase)
                && string.Equals(p.Modeling, cur.Modeling, StringComparison.OrdinalIgnoreCase);
            var family = M.AreaProps.Values.Where(same).ToList();
            var cand = new List<Tuple<double, AreaProp>>();
            foreach (var p in family) cand.Add(Tuple.Create(p.Thickness, p));
            // Ladder thicknesses with no section in the family enter with a null section and are
            // built only if chosen.
            foreach (var th in Ladder)
                if (!family.Any(p => Math.Abs(p.Thickness - th) < 1e-4)) cand.Add(Tuple.Create(th, (AreaProp)null));
            // Picks the nearest thickness above or below t, beyond a 1e-4 m tolerance. For
            // example, t = 0.25 with family {W20 0.20, W30 0.30} going up gives W30; with family
            // {0.25} alone it gives a new 0.30 section.
            var next = up
                ? cand.Where(c => c.Item1 > t + 1e-4).OrderBy(c => c.Item1).ThenBy(c => c.Item2 == null).FirstOrDefault()
                : cand.Where(c => c.Item1 < t - 1e-4).OrderByDescending(c => c.Item1).ThenBy(c => c.Item2 == null).FirstOrDefault();
            if (next == null) return null;
            if (next.Item2 != null) return next.Item2;
            // The name is "W" plus the thickness in centimetres, so 0.35 becomes "W35"; if that
            // name is taken, the material is appended, and an existing section with the final name
            // is reused.
            var nm = "W" + Math.Round(next.Item1 * 100).ToString("0", C);
            if (M.AreaProps.ContainsKey(nm)) nm = nm + "-" + cur.Mat;
            AreaProp existing;
            if (M.AreaProps.TryGetValue(nm, out existing)) return existing;
            // The new section copies the reference with the new value for both thicknesses; the
            // modifier array is cloned so the two sections do not share it.
            var np = new AreaProp { Name = nm, Type = cur.Type, Modeling = cur.Modeling, Mat = cur.Mat,
                Thickness = next.Item1, MembraneThickness = next.Item1, OneWay = cur.OneWay,
                Mod = (double[])cur.Mod.Clone() };
            _protoOf[np] = cur.Name;
            return register ? Register(np) : np;
        }

        /// <summary>
        /// Adds the section to the model and to Created and logs it; if the name is already in the
        /// model, that stored section is returned with no log.
        /// </summary>
        private AreaProp Register(AreaProp np)
        {
            if (M.AreaProps.ContainsKey(np.Name)) return M.AreaProps[np.Name];
            M.AreaProps[np.Name] = np;
            Created[np.Name] = np;
            string proto; _protoOf.TryGetValue(np, out proto);
            Say("   new wall section " + np.Name + " (" + (np.Thickness * 1000).ToString("0", C) + " mm, " + np.Mat + ", " + np.Modeling + ", copy of " + proto + ")");
            return np;
        }

        /// <summary>نازک‌کاری روی ورق موقت: هر pier در هر طبقه یک پله نازک‌تر با همان جنسِ
        /// مدل، فقط وقتی که آرماتور ≤ 4 %·(1 − margin) و V ≤ (1 − margin)·Vmax باقی بماند
        /// (تخمین از نتایجِ آخرین تحلیل). هرگز نازک‌تر از طبقه‌های بالایی.</summary>
        private int Thin()
        {
            var count = 0;
            var margin = S.ShrinkMargin;
            // Last check results keyed by "label|story", used for both the estimate and the reason
            // text.
            var byPier = Last.ToDictionary(p => Key(p.Label, p.Story), p => p, StringComparer.OrdinalIgnoreCase);
            foreach (var pierG in M.Areas.Where(WallControls.IsShearWall).GroupBy(a => a.Pier, StringComparer.OrdinalIgnoreCase))
            {
                // از بالا به پایین، و هرگز نازک‌تر از طبقه‌های بالایی
                var under = 0.0;
                // Stories are ordered top to bottom by the lowest Z of any point in their panels.
                foreach (var story in pierG.GroupBy(a => a.Story, StringComparer.OrdinalIgnoreCase)
                         .OrderByDescending(g => g.Min(a => a.Points.Min(j => j.Z))))
                {
                    var each = story.ToList();
                    var cur = each.Max(a => a.Prop.Thickness);
                    var key = Key(pierG.Key, story.Key);
                    // The thinner candidate is built unregistered, so a rejected step adds no
                    // section to the model.
                    AreaProp np = _frozenW.Contains(key) ? null : Step(each, cur, false, false);
                    bool ok;
                    // Thinning is refused when there is no thinner step, the key is frozen, the
                    // pier has no last result, ρ is infinite, or the step would fall below a story
                    // above.
                    if (np == null || _frozenW.Contains(key) || !byPier.TryGetValue(key, out var last)
                        || double.IsInfinity(last.Rho) || np.Thickness < under - 1e-4) ok = false;
                    else
                    {
                        // Scales the last results by f = current/new thickness: ρ with f² and
                        // V/Vmax with f. For example, 0.30 → 0.25 gives f = 1.2, so ρ 0.02 becomes
                        // 0.0288; with margin 0.1 that is within the 0.036 limit, and V/Vmax 0.7
                        // becomes 0.84 ≤ 0.9.
                        var f = cur / np.Thickness;
                        ok = last.Rho * f * f <= (0.04 * (1 - margin)) && last.VRatio * f <= (1 - margin);
                    }
                    if (ok)
                    {
                        np = Register(np);
                        Set(pierG.Key, story.Key, each, np, "thinner (scratch): " + byPier[key].Why);
                        _thinned.Add(key);
                        count++;
                        // Updates cur so the running maximum for lower stories uses the thinned
                        // thickness.
                        cur = np.Thickness;
                    }
                    under = Math.Max(under, cur);
                }
            }
            if (count == 0) Say("   thinner walls: none with room");
            return count;
        }

        private void Set(string label, string story, IEnumerable<Area> areas, AreaProp to, string why)
        {
            var from = string.Join("/", areas.Select(a => a.Prop.Name).Distinct());
            foreach (var a in areas) a.Prop = to;
            var key = Key(label, story);
            // A thickening of a key that was thinned before freezes it against further thinning.
            if (!why.StartsWith("thinner") && _thinned.Contains(key)) _frozenW.Add(key);
            if (!_why.ContainsKey(key) || why.StartsWith("thinner")) _why[key] = why;
            Say("   " + label + "/" + story + ": " + from + " → " + to.Name + " (" + why + ")");
        }

        /// <summary>سلسله‌مراتبِ ضخامت در ارتفاعِ هر pier: از بالا به پایین، هر طبقه‌ای که
        /// نازک‌تر از ضخیم‌ترین طبقه‌ی بالای خود باشد، همان مقطع را می‌گیرد.</summary>
        private int Cascade()
        {
            // Counts the stories changed by the hierarchy rule.
            var n = 0;
            foreach (var pierG in M.Areas.Where(WallControls.IsShearWall).GroupBy(a => a.Pier, StringComparer.OrdinalIgnoreCase))
            {
                AreaProp under = null;
                string underStory = null;
                // Walks each pier top to bottom, carrying the thickest section seen above.
                foreach (var g in pierG.GroupBy(a => a.Story, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Min(a => a.Points.Min(j => j.Z))))
                {
                    var each = g.ToList();
                    var cur = each.Max(a => a.Prop.Thickness);
                    // A story thinner than the carried section gets that same section on all its
                    // panels. For example, W30 above and 0.25 here gives W30 here.
                    if (under != null && cur < under.Thickness - 1e-4)
                    {
                        Set(pierG.Key, g.Key, each, under, "hierarchy: " + under.Name + " in " + underStory);
                        n++;
                    }
                    var mine = each.Select(a => a.Prop).OrderByDescending(p => p.Thickness).First();
                    // After any change, the story's thickest section replaces the carried one when
                    // it is at least as thick.
                    if (under == null || mine.Thickness > under.Thickness - 1e-4) { under = mine; underStory = g.Key; }
                }
            }
            return n;
        }

        public Dictionary<string, string> Changed()
        {
            // Maps each changed area's name to its final section name.
            return _input.Where(kv => !ReferenceEquals(kv.Key.Prop, kv.Value)).ToDictionary(kv => kv.Key.Name, kv => kv.Key.Prop.Name);
        }

        public IEnumerable<string> SectionRows()
        {
            // One CSV row per changed area, sorted by pier, story and name, with the thickness in
            // millimetres.
            return _input.Where(kv => !ReferenceEquals(kv.Key.Prop, kv.Value))
                .OrderBy(kv => kv.Key.Pier).ThenBy(kv => kv.Key.Story).ThenBy(kv => kv.Key.Name)
                .Select(kv => kv.Key.Name + ",wall," + kv.Key.Prop.Name + "," + (kv.Key.Prop.Thickness * 1000).ToString("0", C)
                              + ",0,0,0,0,0,0,0,0,,,");
        }

        /// <summary>ردیف‌های تغییر: ناحیه، برچسب، طبقه، مقطعِ ورودی و نهایی، و علت.</summary>
        public IEnumerable<string> ChangeRows()
        {
            return _input.Where(kv => !ReferenceEquals(kv.Key.Prop, kv.Value))
                .OrderBy(kv => kv.Key.Pier).ThenBy(kv => kv.Key.Story).ThenBy(kv => kv.Key.Name)
                .Select(kv => { string why;
                    _why.TryGetValue(Key(kv.Key.Pier, kv.Key.Story), out why);
                    // Commas in the reason become semicolons so the row keeps its column count.
                    return kv.Key.Name + "," + kv.Key.Label + "," + kv.Key.Story + "," + kv.Value.Name + "," + kv.Key.Prop.Name
                        + ",wall " + kv.Key.Pier + ": " + (why ?? "").Replace(",", ";"); });
        }

        public string Markdown()
        {
            var sb = new StringBuilder();
            sb.AppendLine("## Shear walls thickened (shearwall50 criterion)");
            sb.AppendLine();
            if (!HasWalls) { sb.AppendLine("موضوعیت ندارد — the model has no shear wall (wall areas other than RW)."); return sb.ToString().TrimEnd(); }
            var last = Last.ToDictionary(p => Key(p.Label, p.Story), p => p, StringComparer.OrdinalIgnoreCase);
            // One row per pier and story with its panel count and the distinct input and final
            // section names, sorted by pier and then top to bottom.
            var rows = _input.Where(kv => !ReferenceEquals(kv.Key.Prop, kv.Value))
                .GroupBy(kv => Key(kv.Key.Pier, kv.Key.Story), StringComparer.OrdinalIgnoreCase)
                .Select(g => new
                {
                    Pier = g.First().Key.Pier, Story = g.First().Key.Story, Z = g.Min(kv => kv.Key.Points.Min(j => j.Z)),
                    From = string.Join("/", g.Select(kv => kv.Value.Name).Distinct()),
                    To = string.Join("/", g.Select(kv => kv.Key.Prop.Name).Distinct()), Panels = g.Count()
                }).OrderBy(r => r.Pier).ThenByDescending(r => r.Z).ToList();
            sb.AppendLine("Rule: a pier of the 50 % model (`WallControls.Wall50`) fails when the uniform reinforcement it needs is above 4 % (our PMM, Pmm3D) or V > 0.75·0.83√f'c·Acv; it takes the next thicker wall section of the model (same material), on every panel of the pier in that story; a pier is never thinner than the story above; a new analysis after every change. "
                + Analyses + " analyses, " + Seconds.ToString("0.0", C) + " s." + (PDeltaNote != null ? " Last check: " + PDeltaNote + "." : ""));
            sb.AppendLine();
            if (rows.Count == 0)
                sb.AppendLine("No wall was thickened: every shear pier is within the limits with the input sections.");
            else
            {
                sb.AppendLine("| Pier | Story | Panels | Input | Final | Why | Final ρ, V/Vmax |");
                sb.AppendLine("|---|---|---|---|---|---|---|");
                foreach (var r in rows)
                {
                    string why; _why.TryGetValue(Key(r.Pier, r.Story), out why);
                    // The last check result for the same key supplies the final ρ and V/Vmax text;
                    // it stays blank when there is none.
                    WallControls.Pier50 p; last.TryGetValue(Key(r.Pier, r.Story), out p);
                    sb.AppendLine("| " + r.Pier + " | " + r.Story + " | " + r.Panels + " | " + r.From + " | " + r.To + " | " + why + " | " + (p != null ? p.Why : "") + " |");
                }
            }
            // Piers that still fail in the last check are listed as a warning.
            var bad = Last.Where(p => p.Fails).ToList();
            sb.AppendLine();
            if (bad.Count > 0)
                sb.AppendLine("⚠ Still over a limit with the thickest wall section of the model: " + string.Join("; ", bad.Select(p => p.Label + "/" + p.Story + " " + p.Why)) + ". Define a thicker wall section or change the wall layout (user's decision).");
            sb.AppendLine("The final D/C of the walls is ETABS's own shear-wall design, run by hand in ETABS (as the pack's pause for wall design); the engine only sizes the thickness on the 50 % model.");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the "pier|story" key that the dictionaries and sets use.
        /// </summary>
        private static string Key(string label, string story) { return label + "|" + story; }

        /// <summary>
        /// Each message goes to both Log and the console.
        /// </summary>
        private void Say(string s)
        {
            Log.AppendLine(s);
            Console.WriteLine(s);
        }
    }
}
