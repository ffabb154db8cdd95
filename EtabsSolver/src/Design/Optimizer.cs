/*
 * Sizes a reinforced-concrete frame by analysis in a loop: each round pushes the current beam and
 * column sections, analyzes the model, runs the design checks, then grows, shrinks, re-ties or
 * re-tunes members until every check and the drift target pass. Run drives the rounds through
 * Evaluate (analysis, then Checks.Run) and then either the shrink, trim and swap passes, or the
 * growth steps. Drift growth uses adjoint shares from Sensitivities, rescaled by ApplyShares while
 * Grow or ShrinkStep pick moves greedily. D.Beam, D.Col and the beams' Mod[3] are edited in place,
 * and every change goes through Change into Rows. Sensitivities reads LastAn and LastRes, so it
 * needs a prior Evaluate, and _propsAtShare is cleared before each use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EtabsSolver.Design
{
/// Inverse integrated design: members grow one coded size at a time, the model is re-analyzed,
/// until every code check passes and the drift target is met. Checks: PMM strength, strong column–weak beam,
/// joint shear, beam reinforcement ratio, beam shear and torsion, column shear and beam deflection. Every
/// column change is a real rebar-layout step from Capacity.Layouts.
public class Optimizer
{
    /// <summary>
    /// Set once in the constructor; D holds the Beam and Col maps that every step rewrites, and M
    /// is what Engine.Analyze receives.
    /// </summary>
    private readonly StructuralModel M;
    private readonly DesignModel D;
    private readonly Spec S;
    private readonly Combos Cb;
    private readonly SolverOptions Opt;
    /// <summary>
    /// Copies of the starting section maps. BeamPrev and BeamShrinkCandidates use the input beam as
    /// the size floor outside scratch mode, and the drift code passes these entries to BeamProps
    /// and ColProps.
    /// </summary>
    private readonly Dictionary<Frame, ColSec> _inputCol;
    private readonly Dictionary<Frame, BeamSec> _inputBeam;
    /// <summary>
    /// Invariant culture, so logged numbers and CSV fields use a dot decimal separator whatever the
    /// machine locale.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;
    /// OPT_OSC=0: disable oscillation detection
    public static bool OscOn = Environment.GetEnvironmentVariable("OPT_OSC") != "0";
    /// growth damping when drift overshoot is large (fallback = 1.0 = no damping)
    public static double DriftDamp = double.TryParse(Environment.GetEnvironmentVariable("OPT_DRIFT_DAMP"),
        NumberStyles.Float, CultureInfo.InvariantCulture, out var td) ? td : 1.0;
    /// only consider contiguous failures in the last N rounds
    public static int OscRounds = 3;
    /// <summary>
    /// A round counts toward oscillation only if it failed between 1 and OscMax members; a union
    /// larger than 2·OscMax is treated as a broad failure.
    /// </summary>
    public static int OscMax = 4;

    /// OPT_DRIFT_DIR=1: drift rounds also try growing a column on one side only
    public static bool DriftDir = Environment.GetEnvironmentVariable("OPT_DRIFT_DIR") == "1";
    /// <summary>
    /// Every Say line is appended here as well as printed to the console.
    /// </summary>
    public StringBuilder Log = new StringBuilder();
    /// <summary>
    /// CSV-style rows "frame,label,story,from,to,why" written by Change, plus the J-modifier rows
    /// written by TorsionStep.
    /// </summary>
    public List<string> Rows = new List<string>();
    public Checks Last;
    public Dictionary<string, CaseResult> LastRes;
    public Analysis LastAn;
    /// the "cheapest" strategy: remember the best design that passed everything
    private Tuple<Dictionary<Frame, BeamSec>, Dictionary<Frame, ColSec>, Dictionary<Frame, double>> _best;
    /// <summary>
    /// Cost of the snapshot in _best; double.MaxValue means no passing design has been remembered
    /// yet.
    /// </summary>
    private double _bestCost = double.MaxValue;
    private int _bestRound;
    /// <summary>
    /// Running totals over all Evaluate calls; the 2800 path can add up to three analyses per
    /// Evaluate.
    /// </summary>
    public double AnalysisSeconds, CheckSeconds; public int Analyses;
    /// substitute the analysis: return (Analysis, results)
    public Func<Tuple<Analysis, Dictionary<string, CaseResult>>> Analyzer;
    /// optional drift and per-member shares for (case, top joint, bottom joint, direction)
    public Func<string, Joint, Joint, int, Tuple<double, Dictionary<Frame, double[]>>> DriftShares;
    /// options from outside (walls) for the current drift round, with cost and gain per constraint
    public Func<int, List<string>, List<DriftOption>> DriftOptions;
    /// <summary>
    /// Grow calls this when an outside option wins a step; Grow itself only subtracts the option's
    /// Gain from the remaining need, so applying the option is up to this handler.
    /// </summary>
    public Action<DriftOption> DriftPick;
    /// <summary>
    /// Incremented once per Grow call and handed to DriftOptions, so the provider can tell one
    /// drift round's queries from the next.
    /// </summary>
    private int _growId;
    public Action<Checks> AfterChecks;
    public Action BeforeEvaluate;
    public Action<Checks> OnPass;
    /// beam lines that grow and shrink as one
    public Func<List<List<Frame>>> BeamGroups;
    /// seismic weight for the drift-growth weight penalty (0 = none)
    public double SeismicWeight;
    /// <summary>
    /// Seconds per step name ("drift", "beams", "pmm", ...), summed across rounds by the step
    /// wrapper in Run.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, double> StepSeconds = new System.Collections.Generic.Dictionary<string, double>();
    /// equilibrium-defined beams: their moments are statics, not stiffness-dependent demand,
    /// so they must not torsion-tune
    private readonly HashSet<Frame> _equilibrium = new HashSet<Frame>();
    /// <summary>
    /// Text for reports saying where _equilibrium came from: "spec", "automatic (BeamRoles)" or
    /// none.
    /// </summary>
    public string EquilibriumSource = "";
    public List<string> EquilibriumLines = new List<string>();
    /// failing members per round, for oscillation detection
    private readonly List<System.Collections.Generic.HashSet<Frame>> _failHist = new List<System.Collections.Generic.HashSet<Frame>>();
    /// <summary>
    /// Number of oscillation interventions made so far; Oscillation acts at most three times per
    /// optimizer.
    /// </summary>
    private int _oscUsed;
    /// the seismic-weight penalty in drift growth is on only with OPT_DRIFT_WEIGHT=1
    private static readonly bool DriftWeightOff = Environment.GetEnvironmentVariable("OPT_DRIFT_WEIGHT") != "1";

    /// <summary>
    /// When on, ScwbStep first tries to fix a B/C failure by making the framing beams weaker
    /// (WeakerBeams) before enlarging the column.
    /// </summary>
    public static bool ScwbBeam = Environment.GetEnvironmentVariable("OPT_SCWB_BEAM") == "1";
    public static double ScwbAspect = Environment.GetEnvironmentVariable("OPT_SCWB_ASPECT") != null
        ? double.Parse(Environment.GetEnvironmentVariable("OPT_SCWB_ASPECT"), CultureInfo.InvariantCulture) : 2.0;
    /// <summary>
    /// Drift constraints and remaining slack shared by all WeakerBeams calls within one ScwbStep,
    /// so beams weakened at one joint use up slack for the next; ScwbStep resets both to null at
    /// its start.
    /// </summary>
    private System.Collections.Generic.List<Tuple<double[], System.Collections.Generic.Dictionary<Frame, double[]>>> _scwbCons;
    private double[] _scwbSlack;
    /// <summary>
    /// Torsion band relative to the cracking torque: above TorHi the J modifier is cut, below TorLo
    /// a previously cut J is raised, and each move aims at TorAim.
    /// </summary>
    private const double TorHi = 1.008;
    private const double TorLo = 1.002;
    private const double TorAim = 1.005;
    /// <summary>
    /// Tie bar sizes and spacings tried by PickTies; spacings run from widest to tightest, so the
    /// first one that meets the requirement is the widest that does.
    /// </summary>
    private static readonly double[] TieSizes = { 10, 12, 14 };
    private static readonly double[] TieSpacings = { 150, 125, 100, 90, 80, 75 };
    /// <summary>
    /// Cheapest supporting section, keyed by the lower section's name and materials plus the name
    /// of the section above; a null result is cached too.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, ColSec> _supportCache
        = new System.Collections.Generic.Dictionary<string, ColSec>();
    public Seismic2800 Quake = new Seismic2800();
    /// <summary>
    /// Constraint keys "story|dir" from the last Sensitivities call, in the same order as its
    /// result list; Grow hands them to DriftOptions only when the counts match.
    /// </summary>
    private readonly List<string> _consKeys = new List<string>();
    /// <summary>
    /// Layouts from Capacity.Layouts keyed by "b x h|cover|fc|fy", shared by ColCandidates,
    /// LeastCol and ColShrinkOptions so each size is laid out once.
    /// </summary>
    private readonly Dictionary<string, List<ColSec>> _layouts = new Dictionary<string, List<ColSec>>();
    private readonly Dictionary<string, List<ColSec>> _cands = new Dictionary<string, List<ColSec>>();
    /// <summary>
    /// Caches of the one-step-larger section; keys carry the section name and materials, plus the
    /// frame name where frame caps affect the result. Null results are cached as well.
    /// </summary>
    private readonly Dictionary<string, ColSec> _nextCol = new Dictionary<string, ColSec>();
    private readonly Dictionary<string, BeamSec> _nextBeam = new Dictionary<string, BeamSec>();
    private readonly Dictionary<string, ColSec> _nextColSide = new Dictionary<string, ColSec>();
    /// <summary>
    /// Members made smaller by trim, shrink or swap; Change freezes any of them that later grows
    /// for another reason.
    /// </summary>
    private readonly HashSet<Frame> _trimmed = new HashSet<Frame>();
    /// <summary>
    /// Frozen members are skipped by trim, shrink, swap and WeakerBeams, but the growth steps can
    /// still enlarge them.
    /// </summary>
    private readonly HashSet<Frame> _frozen = new HashSet<Frame>();
    /// <summary>
    /// Prefix put in front of every change reason; GrowForWall25 sets it to "wall25 " for the
    /// duration of its steps.
    /// </summary>
    private string _why = "";
    /// <summary>
    /// Per member, the section properties at which its drift shares were last rescaled; ApplyShares
    /// reads and updates it, and every fresh Sensitivities call starts from an empty map.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Frame, double[]> _propsAtShare
        = new System.Collections.Generic.Dictionary<Frame, double[]>();
    /// <summary>
    /// Beam sections as they stood at the last Evaluate; WeakerBeams compares these with D.Beam to
    /// find beams changed since the analysis.
    /// </summary>
    private Dictionary<Frame, BeamSec> _evalBeam = new Dictionary<Frame, BeamSec>();
    /// <summary>
    /// Beams whose J modifier TorsionStep has ever changed, and those changed in the current round
    /// (cleared in Run before each TorsionStep call).
    /// </summary>
    private readonly HashSet<Frame> _jChanged = new HashSet<Frame>();
    private readonly HashSet<Frame> _jRound = new HashSet<Frame>();
    /// <summary>
    /// The J modifier of each beam as first seen by JInput; raising a cut J never goes above this
    /// value.
    /// </summary>
    private readonly Dictionary<Frame, double> _jInput = new Dictionary<Frame, double>();

    /// <summary>
    /// The input maps are copied before anything changes. Equilibrium beams are then taken from the
    /// spec list, from BeamRoles when the spec asks for automatic, or left empty when the spec says
    /// none.
    /// </summary>
    public Optimizer(StructuralModel m, DesignModel d, Spec s, Combos c, SolverOptions o)
    {
        M = m; D = d; S = s; Cb = c; Opt = o;
        _inputCol = d.Col.ToDictionary(k => k.Key, k => k.Value);
        _inputBeam = d.Beam.ToDictionary(k => k.Key, k => k.Value);
        // A null spec value is treated as an empty string before BeamRoles.IsNone and IsAuto
        // classify it.
        string src = (s.EquilibriumBeams ?? "").Trim();
        if (BeamRoles.IsNone(src)) { EquilibriumSource = "none (spec: -)"; return; }
        if (!BeamRoles.IsAuto(src))
        {
            // Names may be separated by ASCII or Arabic commas; blanks are dropped, and the match
            // against frame Name or Label ignores case.
            var named = new HashSet<string>(src.Replace('،', ',').Split(',').Select(x => x.Trim())
                .Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
            foreach (var f in d.Beam.Keys) if (named.Contains(f.Name) || named.Contains(f.Label)) _equilibrium.Add(f);
            EquilibriumSource = "spec";
            return;
        }
        // Automatic mode: a beam is an equilibrium beam when BeamRoles reports a non-null
        // Equilibrium entry for its name; BeamRoles' explanation lines and notes are kept for the
        // report.
        var er = BeamRoles.FromModel(m);
        var eqNames = new HashSet<string>(er.Beams.Where(b => b.Equilibrium != null).Select(b => b.Name));
        foreach (var f in d.Beam.Keys) if (eqNames.Contains(f.Name)) _equilibrium.Add(f);
        EquilibriumLines = er.EquilibriumLines();
        EquilibriumLines.AddRange(er.Notes);
        EquilibriumSource = "automatic (BeamRoles)";
    }
    public int EquilibriumCount => _equilibrium.Count;

    /// <summary>
    /// Every progress line goes both to the Log buffer and to the console.
    /// </summary>
    private void Say(string s) { Log.AppendLine(s); Console.WriteLine(s); }

    /// members that failed a check this round
    private HashSet<Frame> FailSet(Checks ck)
    {
        // Each check is compared with its own pass threshold plus 1e-9, while deflection uses a
        // fixed 1.0. A member failing several checks still appears once.
        var fs = new HashSet<Frame>();
        foreach (var kv in ck.Pmm) if (kv.Value > ck.PmmPass + 1e-9) fs.Add(kv.Key);
        foreach (var kv in ck.BeamRho) if (kv.Value > ck.BeamPass + 1e-9) fs.Add(kv.Key);
        foreach (var kv in ck.BeamShear) if (kv.Value > ck.VtPass + 1e-9) fs.Add(kv.Key);
        // B/C failures count only for joints not listed in BcExempt, matching ScwbStep.
        foreach (var kv in ck.Bc) if (kv.Value.Max() > ck.BcPass + 1e-9 && !ck.BcExempt.ContainsKey(kv.Key)) fs.Add(kv.Key);
        foreach (var kv in ck.Js) if (kv.Value.Max() > ck.JsPass + 1e-9) fs.Add(kv.Key);
        foreach (var kv in ck.ColShear) if (kv.Value > ck.ColShearPass + 1e-9) fs.Add(kv.Key);
        foreach (var kv in ck.BeamDefl) if (kv.Value > 1.0 + 1e-9) fs.Add(kv.Key);
        return fs;
    }

    /// A member that fails in N consecutive rounds is oscillating; it is set to the larger section and
    /// frozen. Returns the number of sections changed (one brief round, not a new strategy).
    private int Oscillation(Checks ck)
    {
        // The fail set is recorded every round, even when detection is off or drift fails, so the
        // history stays aligned with the rounds.
        var fs = FailSet(ck);
        _failHist.Add(fs);
        // No intervention while drift still fails, when OPT_OSC=0, or after three interventions.
        if (!OscOn || ck.DriftFails || _oscUsed >= 3) return 0;
        int n = _failHist.Count;
        if (n < OscRounds) return 0;
        // Each of the last OscRounds rounds must have between 1 and OscMax failing members.
        // Example with OscRounds 3, OscMax 4: fail counts 2, 3, 1 qualify, but 0 or 5 in any of
        // them stops detection.
        for (int i = n - OscRounds; i < n; i++) if (_failHist[i].Count == 0 || _failHist[i].Count > OscMax) return 0;
        var osc = new HashSet<Frame>();
        // The union takes one extra round before the window, so with five rounds recorded and
        // OscRounds 3, history entries 1 to 4 are merged.
        for (int k = Math.Max(0, n - OscRounds - 1); k < n; k++)
            foreach (var f in _failHist[k]) osc.Add(f);
        if (osc.Count > 2 * OscMax) return 0;            // a broad failure, not oscillation
        int moved = 0;
        foreach (var f in osc)
        {
            // A column or beam with no larger step is skipped and not frozen; every member that
            // did move is frozen against later shrinking.
            if (D.Col.ContainsKey(f))
            {
                var nx = NextCol(D.Col[f]); if (nx == null) continue;
                Change(f, D.Col[f].Name, nx.Name, "oscillation: one size up, frozen");
                D.Col[f] = nx; moved++;
            }
            else if (D.Beam.ContainsKey(f))
            {
                var nx = NextBeam(D.Beam[f], f); if (nx == null) continue;
                Change(f, D.Beam[f].Name, nx.Name, "oscillation: one size up, frozen");
                D.Beam[f] = nx; moved++;
            }
            _frozen.Add(f);
        }
        // Clearing the history means a new oscillation needs OscRounds fresh rounds before it is
        // detected.
        _oscUsed++;
        _failHist.Clear();
        Say("   oscillation: " + osc.Count + " members failing on and off for " + OscRounds
            + " rounds (" + string.Join(" ", osc.Select(x => x.Label + "/" + x.Story).Take(8)) + ") → one size up, frozen; the rest can shrink");
        return moved;
    }

    /// OPT_EXP_ALL=1 turns every experimental search option on
    private static bool ExpAll => Environment.GetEnvironmentVariable("OPT_EXP_ALL") == "1";
    /// cascade-aware cost: a column upsize drags its lower chain along (OPT_EXP_CASCADE=0 off)
    private static bool ExpCascade => ExpAll || Environment.GetEnvironmentVariable("OPT_EXP_CASCADE") != "0";
    /// beam lines grow as one in drift rounds (OPT_EXP_BEAMLINE=0 off)
    private static bool ExpBeamLine => ExpAll || Environment.GetEnvironmentVariable("OPT_EXP_BEAMLINE") != "0";
    /// fixed shrink margin of 0.025 (OPT_EXP_SHRINK=0 uses the spec's margin)
    private static bool ExpShrink => ExpAll || Environment.GetEnvironmentVariable("OPT_EXP_SHRINK") != "0";
    /// stiffness swaps after shrinking (OPT_EXP_SWAP=1 on)
    private static bool ExpSwap => ExpAll || Environment.GetEnvironmentVariable("OPT_EXP_SWAP") == "1";

    /// cheapest section for the lower column that still supports the one above
    private ColSec CheapestSupporting(ColSec loCur, ColSec prevUp)
    {
        // The key includes cover and materials because Capacity.Layouts results depend on them,
        // not just on the section name.
        string key = loCur.Name + "|" + prevUp.Name + "|" + loCur.Cover + "|" + loCur.Fc + "|" + loCur.Fy;
        ColSec sup;
        if (_supportCache.TryGetValue(key, out sup)) return sup;
        // ColCandidates is sorted cheapest first, so the first supporting candidate is the
        // cheapest one; null when none supports prevUp.
        sup = ColCandidates(loCur).FirstOrDefault(c => Capacity.Supports(c, prevUp));
        _supportCache[key] = sup;
        return sup;
    }

    /// cost of a column change including the upsizes it forces on the columns below
    private double CascadeCostDelta(Frame f, ColSec cand, Dictionary<Frame, ColSec> curMap = null)
    {
        // Starts from the member's own cost change times its length, then walks down the column
        // chain through D.Lower. It stops at the first lower column that already supports the one
        // above, and adds the cheapest supporting upsize for each one that does not.
        ColSec cur = curMap != null ? curMap[f] : D.Col[f];
        double delta = (Cost(cand) - Cost(cur)) * f.Length;
        ColSec prevUp = cand;
        Frame at = f;
        while (true)
        {
            Frame lo;
            if (!D.Lower.TryGetValue(at, out lo)) break;
            ColSec loCur = curMap != null ? curMap[lo] : D.Col[lo];
            // Example: a 500×500 upsize over a lower 450×450 that does not support it adds
            // (Cost(sup) − Cost(450×450))·length of the lower column, then the walk moves one
            // story further down.
            if (Capacity.Supports(loCur, prevUp)) break;
            ColSec sup = CheapestSupporting(loCur, prevUp);
            // A chain that cannot be supported anywhere makes the change unusable, so callers see
            // double.MaxValue.
            if (sup == null) return double.MaxValue;
            delta += (Cost(sup) - Cost(loCur)) * lo.Length;
            prevUp = sup;
            at = lo;
        }
        return delta;
    }

    /// <summary>
    /// Gives outside callers the drift shares for every story whose drift ratio exceeds 0.3, not
    /// only the failing ones; the shares come back fresh because _propsAtShare is cleared first.
    /// </summary>
    public List<Tuple<double[], Dictionary<Frame, double[]>>> GetSensitivities(Checks ck)
    {
        _propsAtShare.Clear();
        return Sensitivities(ck, ck.Drift.Where(k => k.Value > 0.3));
    }

    /// <summary>
    /// Returns true when a design passing all checks was reached or restored. Each pass through the
    /// loop is one analysis round followed by either acceptance, a shrink, trim or swap pass, or a
    /// set of growth steps.
    /// </summary>
    public bool Run()
    {
        bool ok = false;
        int trimRounds = 0, swapRounds = 0, shrinkRounds = 0;
        // Scratch runs get extra rounds for the shrink passes, plus three for swaps when
        // OPT_EXP_SWAP is on, since each of those passes costs a re-analysis.
        int r, maxR = S.MaxRounds + (S.Scratch ? S.MaxShrinkRounds
            + (ExpSwap ? 3 : 0) : 0);
        for (r = 1; r <= maxR; r++)
        {
            Checks ck = Evaluate();
            // A non-finite drift ends the loop with ok still false, so a remembered passing
            // design, if any, is restored below.
            if (double.IsNaN(ck.WorstDrift) || double.IsInfinity(ck.WorstDrift))
            {
                Say("   ⚠ non-finite drift detected (NaN/Infinity) — stopping optimization safely"); break;
            }
            // TieStep runs before the report because it rewrites ck.ColShear in place, so the
            // counts printed below already include the new ties.
            int tie = TieStep(ck);
            Say("round " + r + ": drift " + ck.WorstDrift.ToString("0.000", CultureInfo.InvariantCulture)
                + " · PMM>1 " + ck.PmmFails(S) + " · beam ρ>ρmax " + ck.BeamFails()
                + " · B/C>1 " + ck.BcFails(S) + " · joint shear>1 " + ck.JsFails()
                + " · beam V+T>1 " + ck.ShearFails() + " · column shear>ties " + ck.ColShearFails()
                + (tie > 0 ? " (new ties " + tie + ")" : "")
                + " · concrete " + ck.Concrete.ToString("0.0", CultureInfo.InvariantCulture)
                + " m³ · steel " + ck.Steel.ToString("0.0", CultureInfo.InvariantCulture)
                + " t · T1 " + (LastAn.Periods.Length > 0 ? LastAn.Periods[0].ToString("0.000", CultureInfo.InvariantCulture) : "-"));
            // Counts beams whose torsion sits outside the band; equilibrium beams are never
            // counted.
            int offT0 = TorsionOff(ck);
            if (offT0 > 0)
                Say("   torsion outside the plugin's band (> 1.02·φTcr, or cut and < φTcr): " + offT0 + " beams — "
                    + string.Join(" ", TorsionOffList(ck).Take(8)));

            // The pass test for every check except torsion; torsion tuning is checked separately
            // below.
            Func<Checks, bool> allOk = c => !c.DriftFails && c.PmmFails(S) == 0
                && c.BeamFails() == 0 && c.BcFails(S) == 0 && c.JsFails() == 0
                && c.ShearFails() == 0 && c.ColShearFails() == 0 && c.DeflFails() == 0;
            // torsion: while everything else passes, move J and re-check, at most 8 times
            int offT = offT0;
            // Each iteration cuts or restores J, re-analyzes and re-ties; the loop stops once the
            // band is met, a check fails again, or TorsionStep changes nothing.
            for (int tik = 1; tik <= 8 && offT > 0 && allOk(ck); tik++)
            {
                if (TorsionStep(ck) == 0) break;
                ck = Evaluate(); TieStep(ck); offT = TorsionOff(ck);
                Say("   torsion iteration " + tik + ": " + offT + " beams outside the band"
                    + (offT > 0 ? " — " + string.Join(" ", TorsionOffList(ck).Take(6)) : ""));
            }
            // Passing: the design is snapshotted first, so a later shrink that breaks something
            // can be undone at the end.
            if (offT == 0 && allOk(ck))
            {
                OnPass?.Invoke(ck);
                Snapshot(ck);
                // Scratch mode gives material back: each successful ShrinkStep or OcSwapStep
                // triggers another analysis round through continue, and the design is accepted
                // once neither changes anything or their round budgets are spent.
                if (S.Scratch)
                {
                    // shrink while something can give back, then try stiffness swaps
                    if (shrinkRounds < S.MaxShrinkRounds)
                    {
                        shrinkRounds++;
                        if (ShrinkStep(ck) > 0) continue;
                    }
                    if (ExpSwap && swapRounds < 3)
                    {
                        swapRounds++;
                        if (OcSwapStep(ck) > 0) continue;
                    }
                    ok = true; break;
                }
                // try to trim the drift a little below target before accepting
                if (trimRounds < 3 && ck.WorstDrift < S.T(S.DriftTarget - 0.05))
                {
                    // Outside scratch, up to three trims run when the worst drift is below
                    // S.T(DriftTarget − 0.05); a trim that changes nothing accepts the design.
                    trimRounds++;
                    if (TrimStep(ck) > 0) continue;
                }
                ok = true; break;
            }

            int changed = 0;
            var swT = System.Diagnostics.Stopwatch.StartNew();
            // Wraps a step so its wall time is added under its name in StepSeconds, then returns
            // its change count.
            Func<string, Func<int>, int> step = (name, f) =>
            {
                swT.Restart(); int n = f();
                StepSeconds[name] = (StepSeconds.ContainsKey(name) ? StepSeconds[name] : 0.0) + swT.Elapsed.TotalSeconds;
                return n;
            };
            // Oscillation runs before the growth steps, so frozen members already hold their
            // larger section when the steps look at them.
            changed += Oscillation(ck);

            // drift first, then beam strength and deflection; section demands once drift is within 1.2
            int dF = ck.DriftFails ? step("drift", () => DriftStep(ck)) : 0;
            changed += dF;
            changed += step("beams", () => BeamStep(ck));
            changed += step("deflection", () => DeflectionStep(ck));
            // Section demands (PMM, torsion, shear, B/C, joint, column shear) run only when the
            // worst drift is within 1.2 or the drift step changed nothing, so strength sizing is
            // not done on a frame still far from its drift target.
            if (ck.WorstDrift <= 1.2 || dF == 0)
            {
                changed += step("pmm", () => PmmStep(ck));
                // _jRound is emptied right before TorsionStep, so ShearStep below skips only beams
                // whose J changed in this round and was changed at some point before.
                _jRound.Clear();
                changed += step("torsion", () => TorsionStep(ck));
                changed += step("shear", () => ShearStep(ck));
                if (S.CheckScwb)
                {
                    changed += step("scwb", () => ScwbStep(ck));
                    changed += step("joint", () => JointShearStep(ck));
                }
                changed += step("colshear", () => ColShearStep(ck));
            }
            // Cascade runs last so every column enlarged above in this round gets a supporting
            // column below it before the next analysis.
            changed += step("cascade", () => Cascade());
            Say("   " + changed + " section changes");
            // A round with no changes cannot improve anything, so the loop stops without passing.
            if (changed == 0) { Say("   nothing more can grow (caps reached)"); break; }
        }

        // stopped without passing: return to the cheapest passing state
        bool useBest = S.Scratch && ok && _best != null && Last != null && _bestCost < Cost(Last) - 1e-6;
        if ((!ok || useBest) && _best != null)
        {
            Say("   back to the " + (S.Scratch ? "cheapest" : "last") + " design that passed everything (after analysis " + _bestRound + ")");
            // Beams, columns and the beams' J modifiers are all restored, then Evaluate runs once
            // more so Last, LastRes and LastAn describe the restored design.
            foreach (var kv in _best.Item1) D.Beam[kv.Key] = kv.Value;
            foreach (var kv in _best.Item2) D.Col[kv.Key] = kv.Value;
            foreach (var kv in _best.Item3) kv.Key.Mod[3] = kv.Value;
            Evaluate(); ok = true;
        }
        return ok;
    }

    /// forget the remembered passing design
    public void ResetBest() {{ _best = null; _bestCost = double.MaxValue; }}

    /// <summary>
    /// Cost in concrete-volume terms: concrete plus SteelCostRatio times the steel tonnage divided
    /// by 7.85, steel's density in t/m³.
    /// </summary>
    private double Cost(Checks ck) { return ck.Concrete + S.SteelCostRatio * ck.Steel / 7.85; }
    /// <summary>
    /// Outside scratch every passing state replaces the last one; in scratch mode only a cheaper
    /// passing state does. _bestRound records the analysis count at the time.
    /// </summary>
    private void Snapshot(Checks ck)
    {
        // with scratch, remember only cheaper passing states
        if (S.Scratch && _best != null && Cost(ck) >= _bestCost) return;
        _bestCost = Cost(ck);
        // The J modifiers are stored per beam because TorsionStep edits Frame.Mod[3] directly
        // rather than a section.
        _best = Tuple.Create(
            D.Beam.ToDictionary(k => k.Key, k => k.Value),
            D.Col.ToDictionary(k => k.Key, k => k.Value),
            D.Beam.Keys.ToDictionary(f => f, f => f.Mod[3]));
        _bestRound = Analyses;
    }

    /// Analyze the design and run all checks
    public Checks Evaluate()
    {
        // Order matters: the hook runs first, D.Push() runs before any analysis path, and
        // _evalBeam records the beam sections this analysis will see.
        if (BeforeEvaluate != null) BeforeEvaluate();
        D.Push();
        _evalBeam = D.Beam.ToDictionary(k => k.Key, k => k.Value);
        Analysis an; Dictionary<string, CaseResult> res;
        if (Analyzer != null)
        {
            var ta = Stopwatch.StartNew();
            var ar = Analyzer();
            an = ar.Item1; res = ar.Item2;
            AnalysisSeconds += ta.Elapsed.TotalSeconds; Analyses++;
        }
        else if (S.Code2800)
        {
            // The 2800 path analyzes with eccentricity factors 1 and 1, derives the coefficients
            // from the modal results, and measures AjX and AjY. It then applies the coefficients
            // with the measured factors and analyzes again, with a third analysis when Quake.Scale
            // reports a change.
            Seismic2800.ApplyEccentricity(M, 1, 1);
            double sec;
            res = Engine.Analyze(M, Opt, out an, out sec);
            AnalysisSeconds += sec; Analyses++;
            Quake.FromModal(an, S, M);
            Quake.MeasureAj(an, res, M, S);
            Quake.ApplyCoefficients(M);
            Seismic2800.ApplyEccentricity(M, Quake.AjX, Quake.AjY);
            res = Engine.Analyze(M, Opt, out an, out sec);
            AnalysisSeconds += sec; Analyses++;
            if (Quake.Scale(res, M)) { res = Engine.Analyze(M, Opt, out an, out sec); AnalysisSeconds += sec; Analyses++; }
            Say("   2800: " + Quake.Describe());
        }
        else
        {
            res = Engine.Analyze(M, Opt, out an, out double sec);
            AnalysisSeconds += sec; Analyses++;
        }
        // Check time includes the AfterChecks hook, which may adjust the checks before they are
        // stored in Last.
        var tc = Stopwatch.StartNew();
        var ck = Checks.Run(an, res, Cb, D, S);
        if (AfterChecks != null) AfterChecks(ck);
        CheckSeconds += tc.Elapsed.TotalSeconds;
        Last = ck; LastRes = res; LastAn = an;
        return ck;
    }

    /// <summary>
    /// The last entry of BeamNext is the widest beam at the deepest depth allowed, which is the
    /// largest section the ladder can offer.
    /// </summary>
    public BeamSec LargestBeam(Frame f) { return BeamNext(D.Beam[f], f).LastOrDefault(); }

    /// special frames: clear span at least four effective depths
    private bool SpanOk(Frame f, BeamSec s)
    {
        // Only special frames have this limit; a null frame always passes.
        if (S.FrameType != "special" || f == null) return true;
        // Length and offsets are multiplied by 1000 against millimetre depths. Example: a 6 m beam
        // with 0.3 m offsets has 5400 clear; a 700 deep beam with 60 cover has d 640 and 4d 2560,
        // so it passes.
        return (f.Length - f.OffI - f.OffJ) * 1000 >= 4 * (s.H - Math.Max(s.CoverTop, s.CoverBot)) - 1;
    }

    private IEnumerable<BeamSec> BeamNext(BeamSec cur, Frame f)
    {
        // A candidate that breaks the span rule is still allowed when it is no deeper than the
        // current beam, and every candidate must meet BeamCodeOk.
        foreach (var b in BeamLadder(cur, f == null ? S.BeamMaxDepth : S.BeamCap(f)))
            if ((SpanOk(f, b) || b.H <= cur.H) && BeamCodeOk(b)) yield return b;
    }

    /// deeper first, then wider at every depth up to the cap
    private IEnumerable<BeamSec> BeamLadder(BeamSec cur, double cap)
    {
        // Deeper steps come first: 300×500 with a 50 step and a 700 cap yields 300×550, 300×600,
        // 300×650 and 300×700.
        for (double h = cur.H + S.BeamDepthStep; h <= cap + 1; h += S.BeamDepthStep)
            yield return Beam(cur, cur.B, h);
        // Then every wider section in 50 steps, each from the current depth down the ladder to the
        // cap: 350×500 … 350×700, 400×500 …, up to BeamWidthMax.
        for (double b = cur.B + 50; b <= S.BeamWidthMax + 1; b += 50)
            for (double h = cur.H; h <= Math.Max(cur.H, cap) + 1; h += S.BeamDepthStep)
                yield return Beam(cur, b, h);
    }

    /// <summary>
    /// The name is B + width/10 + X + depth/10, so 300×500 becomes B30X50; cover, materials and
    /// Proto come from p.
    /// </summary>
    private static BeamSec Beam(BeamSec p, double b, double h)
    {
        return new BeamSec
        {
            Name = "B" + (b / 10).ToString("0") + "X" + (h / 10).ToString("0"), Proto = p.Proto, B = b, H = h,
            CoverTop = p.CoverTop, CoverBot = p.CoverBot, Fc = p.Fc, Fy = p.Fy
        };
    }

    /// <summary>
    /// The cached list is frame-independent; the frame's own size cap is applied here on top of it.
    /// </summary>
    private IEnumerable<ColSec> ColCandidates(ColSec cur, Frame f)
    {
        return ColCandidates(cur).Where(c => S.ColumnCapOk(f, c.B, c.H));
    }

    /// every layout at least as large as cur, cheapest first
    private List<ColSec> ColCandidates(ColSec cur)
    {
        // Cached per section name, cover and materials, so the grid walk and layout generation run
        // once for each distinct starting section.
        string key = cur.Name + "|" + cur.Cover + "|" + cur.Fc + "|" + cur.Fy;
        List<ColSec> list;
        if (_cands.TryGetValue(key, out list)) return list;
        list = new List<ColSec>();
        // Both sides start at the current size and step by ColumnStep up to ColumnMax, so no
        // candidate is smaller in either dimension.
        for (double b = cur.B; b <= S.ColumnMax + 1; b += S.ColumnStep)
            for (double h = cur.H; h <= S.ColumnMax + 1; h += S.ColumnStep)
            {
                // The aspect limit is the larger of MaxAspect and the current aspect plus 0.01, so
                // an already elongated section may keep its shape but not become more elongated
                // beyond the code limit.
                if (Math.Max(b, h) / Math.Min(b, h) > Math.Max(MaxAspect, Math.Max(cur.B, cur.H) / Math.Min(cur.B, cur.H) + 0.01)) continue;
                string lk = b + "x" + h + "|" + cur.Cover + "|" + cur.Fc + "|" + cur.Fy;
                List<ColSec> lay;
                if (!_layouts.TryGetValue(lk, out lay))
                    _layouts[lk] = lay = Capacity.Layouts(new ColSec
                    {
                        B = b, H = h, Cover = cur.Cover, TieDia = cur.TieDia, TieSpacing = cur.TieSpacing,
                        FyTie = cur.FyTie, Fc = cur.Fc, Fy = cur.Fy, Proto = cur.Proto
                    }, S.ColRhoMax);
                // Capacity.NoShrink filters the layouts of each size against the current section
                // before they are offered.
                list.AddRange(lay.Where(x => Capacity.NoShrink(x, cur)));
            }
        // Cheapest first by Ag + SteelCostRatio·As; ties are broken by Capacity.Smaller. Callers
        // rely on this order when taking the first match.
        list.Sort((a, c) =>
        {
            int k = Cost(a).CompareTo(Cost(c));
            return k == 0 ? Capacity.Smaller(a, c) : k;
        });
        _cands[key] = list;
        return list;
    }

    /// <summary>
    /// Column cost per unit length: gross area plus SteelCostRatio times the bar area, both from
    /// the section.
    /// </summary>
    private double Cost(ColSec s) { return s.Ag + S.SteelCostRatio * s.As; }

    /// <summary>
    /// Special frames allow a 2.5 aspect ratio, other frames 3.0.
    /// </summary>
    private double MaxAspect => S.FrameType == "special" ? 2.5 : 3.0;

    private bool BeamCodeOk(BeamSec s)
    {
        // Special frames need width ≥ 250 and ≥ 0.3·depth, each with 1 mm of tolerance; for a 900
        // deep beam that is 270, so the 50 mm ladder lands on 300.
        return S.FrameType != "special" || s.B >= 249 && s.B >= 0.3 * s.H - 1;
    }

    /// <summary>
    /// Returns the next section by gross area, more than 1 mm² larger, with no thinner and no fewer
    /// bars; among equal areas the cheaper comes first, and null is cached when nothing is larger.
    /// </summary>
    private ColSec NextCol(ColSec cur)
    {
        ColSec next;
        string key = cur.Name + "|" + cur.Cover + "|" + cur.Fc + "|" + cur.Fy;
        if (_nextCol.TryGetValue(key, out next)) return next;
        // Strictly larger area by more than 1 mm², with no thinner bars and no fewer bars. The
        // cache key is the name with cover and materials.
        next = ColCandidates(cur).Where(x => x.Ag > cur.Ag + 1 && x.BarDia >= cur.BarDia - 0.01 && x.NBars >= cur.NBars)
            .OrderBy(x => x.Ag).ThenBy(x => Cost(x)).FirstOrDefault();
        _nextCol[key] = next;
        return next;
    }

    /// one column step on a single side: side = true grows B, false grows H
    private ColSec NextColSide(ColSec cur, Frame f, bool side)
    {
        // The frame name is part of the key because ColumnCapOk is applied per frame.
        string key = cur.Name + "|" + cur.Cover + "|" + cur.Fc + "|" + cur.Fy + "|" + f.Name + "|" + side;
        ColSec next;
        if (_nextColSide.TryGetValue(key, out next)) return next;
        // Example: a 400×500 section with a 50 step asks for exactly 450×500 when side is true and
        // 400×550 when false, matched within 1 mm.
        double b = cur.B + (side ? S.ColumnStep : 0);
        double h = cur.H + (side ? 0 : S.ColumnStep);
        next = ColCandidates(cur, f).Where(x => Math.Abs(x.B - b) < 1 && Math.Abs(x.H - h) < 1
                && x.BarDia >= cur.BarDia - 0.01 && x.NBars >= cur.NBars)
            .OrderBy(x => Cost(x)).FirstOrDefault();
        return _nextColSide[key] = next;
    }

    /// <summary>
    /// The next larger beam follows the BeamNext order, so it is one depth step deeper when the cap
    /// allows, otherwise the next wider section.
    /// </summary>
    private BeamSec NextBeam(BeamSec cur, Frame f)
    {
        BeamSec next;
        string key = cur.Name + "|" + cur.Proto + "|" + f.Name;
        if (_nextBeam.TryGetValue(key, out next)) return next;
        next = BeamNext(cur, f).FirstOrDefault();
        _nextBeam[key] = next;
        return next;
    }

    /// <summary>
    /// Only constraints whose ratio exceeds the drift target feed Grow; with none, the drift step
    /// reports no change.
    /// </summary>
    private int DriftStep(Checks ck)
    {
        _propsAtShare.Clear();
        // The shares are recomputed from scratch, so the per-member rescale history in
        // _propsAtShare must start empty.
        var cons = Sensitivities(ck, ck.Drift.Where(k => k.Value > S.T(S.DriftTarget)));
        if (cons.Count == 0) return 0;
        return Grow(cons);
    }

    /// per drift constraint: (excess over target, current ratio) and each member's share of the drift
    /// in the four property blocks (area, torsion, major and minor bending)
    private List<Tuple<double[], Dictionary<Frame, double[]>>> Sensitivities(Checks ck, IEnumerable<KeyValuePair<string, double>> targets)
    {
        // Each target key is "story|dir". For each one, this method picks the joint pair with the
        // largest drift at that story and splits that drift into per-member, per-block shares.
        Analysis an = LastAn;
        _consKeys.Clear();
        var cons = new List<Tuple<double[], Dictionary<Frame, double[]>>>();
        foreach (var t in targets)
        {
            string[] parts = t.Key.Split('|');
            string story = parts[0];
            string dir = parts[1];
            string driftCase = ck.DriftCase[t.Key];
            // A drift case that is not Linear Static is replaced by the first Linear Static drift
            // case of the same direction; a target with none is skipped.
            string lin = M.Cases[driftCase].Type == "Linear Static" ? driftCase
                : S.DriftCases.Where(x => x.Value == dir && M.Cases[x.Key].Type == "Linear Static").Select(x => x.Key).FirstOrDefault();
            if (lin == null) continue;
            // Without the DriftShares hook the adjoint needs displacement vector U, so a case
            // without one is skipped.
            if (DriftShares == null && LastRes[lin].U == null) continue;
            CaseResult rs = LastRes[lin];
            // Of all the drift pairs on this story, the one whose top joint has the largest
            // recorded drift for this direction is used; missing entries count as 0.
            var pair = an.DriftPairs.Where(p => p.Item3 == story)
                .OrderByDescending(p => { double v; return rs.JointDrift.TryGetValue(p.Item1.Name + "|" + dir, out v) ? v : 0; })
                .FirstOrDefault();
            if (pair == null) continue;
            // Global X maps to degree of freedom 0; any other direction is taken as Y, degree of
            // freedom 1.
            int dof = dir == "X" ? 0 : 1;
            double drift = 0;
            var shares = new Dictionary<Frame, double[]>();
            if (DriftShares != null)
            {
                var ds = DriftShares(lin, pair.Item1, pair.Item2, dof);
                if (ds == null) continue;
                drift = ds.Item1;
                shares = ds.Item2;
            }
            else
            {
                // q reads the drift as (top − bottom displacement) ÷ story height through the
                // joints' equation terms. Solving K·adj = q gives the adjoint, and each element's
                // share is adjᵀ·Kₑ·U over its local DOFs.
                double hgt = pair.Item1.Z - pair.Item2.Z;
                var q = new double[an.NEq];
                foreach (Term u in an.Expr[6 * pair.Item1.Index + dof]) q[u.Eq] += u.C / hgt;
                foreach (Term u in an.Expr[6 * pair.Item2.Index + dof]) q[u.Eq] -= u.C / hgt;
                var adj = (double[])q.Clone();
                an.K.Solve(adj);
                // drift = q·U is the actual story drift under the linear case.
                for (int w = 0; w < q.Length; w++) drift += q[w] * rs.U[w];
                // Only frames in D.Beam or D.Col receive shares; other elements still add
                // stiffness but are never resized.
                foreach (FrameElement el in an.Elems)
                {
                    if (!D.Col.ContainsKey(el.Obj) && !D.Beam.ContainsKey(el.Obj)) continue;
                    double[] u0 = an.LocalDisp(el, rs.U);
                    double[] ua = an.LocalDisp(el, adj);
                    var part = new double[4];
                    // Each nonzero local stiffness term goes to the property block of its row DOF,
                    // so the four parts give the drift attributable to area, torsion and the two
                    // bending stiffnesses.
                    for (int a = 0; a < 12; a++)
                        for (int b = 0; b < 12; b++)
                        {
                            double kab = el.K[a, b];
                            if (kab != 0) part[Block(a)] += ua[a] * kab * u0[b];
                        }
                    double[] acc;
                    if (!shares.TryGetValue(el.Obj, out acc)) shares[el.Obj] = acc = new double[4];
                    for (int i = 0; i < 4; i++) acc[i] += part[i];
                }
            }
            double ratio = t.Value;
            // Shares are put through S.DriftRatio and scaled by the check ratio over
            // S.DriftRatio(drift), which puts them in the same units as t.Value; a non-positive
            // drift leaves the scale at 1.
            double scale = drift > 0 ? ratio / S.DriftRatio(drift, dir) : 1;
            foreach (var kv in shares)
                for (int i = 0; i < 4; i++) kv.Value[i] = S.DriftRatio(kv.Value[i], dir) * scale;
            // Item1 holds {excess over target, current ratio}; Grow covers the excess, while trim
            // and shrink compute slack from the ratio.
            cons.Add(Tuple.Create(new[] { ratio - S.T(S.DriftTarget), ratio }, shares));
            _consKeys.Add(t.Key);
        }
        return cons;
    }

    /// unify column types per story: merge the cheapest type into one that supports it, or both
    /// smallest types into a new common layout, until at most maxTypes remain
    public int TypifyColumnsPerStory(int maxTypes)
    {
        // Designed columns are left out; a non-positive maxTypes or an empty column map does
        // nothing.
        if (maxTypes <= 0 || D.Col.Count == 0) return 0;
        int changed = 0;
        // Two columns share a type when width and depth in cm, the bar counts and the bar size
        // match; 400×500 with 4×3 bars of 20 gives "40x50_4x3#20".
        Func<ColSec, string> sigOf = s => (s.B / 10).ToString("0", C) + "x" + (s.H / 10).ToString("0", C)
            + "_" + s.N3 + "x" + s.N2 + "#" + s.BarDia.ToString("0", C);
        // Stories run from the highest down, so the upper types are settled before the stories
        // they sit on.
        foreach (var story in D.Col.Keys.Where(x => !D.Col[x].Designed).GroupBy(x => x.Story ?? "")
            .OrderByDescending(g => g.Max(x => Math.Max(x.I.Z, x.J.Z))).ToList())
        {
            var types = story.ToList().GroupBy(x => sigOf(D.Col[x])).ToDictionary(g => g.Key, g => g.ToList());
            // Each pass removes one type: it either folds one type into an existing one that
            // supports it, or merges the two least-used types into a new layout.
            while (types.Count > maxTypes)
            {
                string from = null, into = null;
                double best = double.PositiveInfinity;
                foreach (var k in types)
                {
                    ColSec ks = D.Col[k.Value[0]];
                    double len = k.Value.Sum(x => x.Length);
                    foreach (var o in types)
                    {
                        if (o.Key == k.Key) continue;
                        ColSec os = D.Col[o.Value[0]];
                        if (!Capacity.Supports(os, ks)) continue;
                        // The cost of moving a type into a cheaper one counts as zero, so such
                        // moves are always taken before any upsizing.
                        double cost = Math.Max(0, (Cost(os) - Cost(ks)) * 1e-6 * len);
                        if (cost < best) { best = cost; from = k.Key; into = o.Key; }
                    }
                }
                // No type supports another: the two types with the fewest columns are merged at
                // the larger B and larger H, using the cheapest layout that supports both old
                // sections.
                if (from == null || into == null)
                {
                    var bySize = types.OrderBy(kv => kv.Value.Count).ThenBy(kv => Cost(D.Col[kv.Value[0]])).ToList();
                    var r = bySize[0];
                    var t = bySize[1];
                    ColSec s1 = D.Col[r.Value[0]];
                    ColSec s2 = D.Col[t.Value[0]];
                    double b = Math.Max(s1.B, s2.B);
                    double h = Math.Max(s1.H, s2.H);
                    ColSec merged = Capacity.Layouts(new ColSec
                        {
                            Name = s1.Name, B = b, H = h, Cover = s1.Cover, Fc = s1.Fc, Fy = s1.Fy,
                            TieDia = s1.TieDia, TieSpacing = s1.TieSpacing, FyTie = s1.FyTie, Proto = s1.Proto
                        }, S.ColRhoMax)
                        .Where(x => Capacity.Supports(x, s1) && Capacity.Supports(x, s2))
                        .OrderBy(x => Cost(x)).FirstOrDefault();
                    // With no layout able to support both, this story keeps more than maxTypes
                    // types.
                    if (merged == null) break;
                    foreach (var f in r.Value.Concat(t.Value))
                    {
                        ColSec ns = merged.Clone();
                        // The merged column keeps the stronger ties of the two: the larger tie
                        // diameter and the tighter spacing.
                        ns.TieDia = Math.Max(D.Col[f].TieDia, merged.TieDia);
                        ns.TieSpacing = Math.Min(D.Col[f].TieSpacing, merged.TieSpacing);
                        Change(f, D.Col[f].Name, ns.Name, "typify");
                        D.Col[f] = ns;
                        changed++;
                    }
                    var all = r.Value.Concat(t.Value).ToList();
                    types.Remove(r.Key);
                    types.Remove(t.Key);
                    string sig = sigOf(merged);
                    if (types.ContainsKey(sig)) types[sig].AddRange(all);
                    else types[sig] = all;
                }
                else
                {
                    // All columns of the cheaper type take the target section, again keeping the
                    // larger tie diameter and tighter spacing of the two.
                    ColSec target = D.Col[types[into][0]];
                    foreach (var f in types[from])
                    {
                        ColSec ns = target.Clone();
                        ns.TieDia = Math.Max(D.Col[f].TieDia, target.TieDia);
                        ns.TieSpacing = Math.Min(D.Col[f].TieSpacing, target.TieSpacing);
                        Change(f, D.Col[f].Name, ns.Name, "typify");
                        D.Col[f] = ns;
                        changed++;
                    }
                    types[into].AddRange(types[from]);
                    types.Remove(from);
                }
            }
        }
        // Cascade runs afterwards because unified sections can leave a lower column no longer
        // supporting the one above.
        if (changed > 0)
        {
            Cascade();
            Say("   typify columns (max " + maxTypes + "/story): " + changed + " columns unified into ≤" + maxTypes + " types per story");
        }
        return changed;
    }

    /// one beam size down: shallower first, else narrower; null at the floor
    private BeamSec BeamPrev(Frame f, BeamSec cur)
    {
        // BeamMinH from the last checks (e.g. the deflection depth) also bounds the depth, on top
        // of the floor.
        BeamSec input = _inputBeam[f];
        double minH = Last != null && Last.BeamMinH.ContainsKey(f) ? Last.BeamMinH[f] : 0;
        // In scratch mode the floor is the spec minimum; otherwise the input section is the floor,
        // so a user's beam never shrinks below its starting size.
        double floorH = S.Scratch ? S.BeamMinDepth : input.H;
        double floorB = S.Scratch ? S.BeamMinWidth : input.B;
        bool special = S.Scratch && S.FrameType == "special";
        // Shallower comes first. Example: 300×600 with a 50 step, floor 400 and BeamMinH 580
        // cannot go to 550, so 250×600 is tried next, and special frames require 250 ≥ 0.3·600.
        if (cur.H - S.BeamDepthStep >= Math.Max(floorH, minH) - 1)
            return Beam(cur, cur.B, cur.H - S.BeamDepthStep);
        if (cur.B - 50 >= floorB - 1 && (!special || cur.B - 50 >= 0.3 * cur.H - 1))
            return Beam(cur, cur.B - 50, cur.H);
        return null;
    }

    private List<BeamSec> BeamShrinkCandidates(Frame f, BeamSec cur)
    {
        // Offers up to three moves: one step shallower, 50 narrower, or 50 narrower with one step
        // deeper, the last traded within the beam's depth cap.
        var list = new List<BeamSec>();
        BeamSec input = _inputBeam[f];
        double minH = Last != null && Last.BeamMinH.ContainsKey(f) ? Last.BeamMinH[f] : 0;
        double floorH = S.Scratch ? S.BeamMinDepth : input.H;
        double floorB = S.Scratch ? S.BeamMinWidth : input.B;
        bool special = S.Scratch && S.FrameType == "special";
        if (cur.H - S.BeamDepthStep >= Math.Max(floorH, minH) - 1)
            list.Add(Beam(cur, cur.B, cur.H - S.BeamDepthStep));
        if (cur.B - 50 >= floorB - 1 && (!special || cur.B - 50 >= 0.3 * cur.H - 1))
            list.Add(Beam(cur, cur.B - 50, cur.H));
        if (cur.B - 50 >= floorB - 1 && cur.H + S.BeamDepthStep <= S.BeamCap(f) + 1
            && (!special || cur.B - 50 >= 0.3 * (cur.H + S.BeamDepthStep) - 1))
            list.Add(Beam(cur, cur.B - 50, cur.H + S.BeamDepthStep));
        return list;
    }

    /// trim beams down while the predicted drift stays within target
    private int TrimStep(Checks ck)
    {
        // Slack covers every story with drift above 0.3, so a trim cannot push any tracked story
        // past the target.
        _propsAtShare.Clear();
        var cons = Sensitivities(ck, ck.Drift.Where(k => k.Value > 0.3));
        if (cons.Count == 0) return 0;
        // Slack per constraint is S.T(DriftTarget) minus the current ratio; a negative value means
        // the constraint is already above target.
        double[] slack = cons.Select(c => S.T(S.DriftTarget) - c.Item1[1]).ToArray();
        var cur = D.Beam.ToDictionary(k => k.Key, k => k.Value);
        // Greedy: each iteration applies the single one-size-down beam with the most area saved
        // per share of the tightest slack; the loop stops when none fits or after 3000 iterations.
        for (int it = 0; it < 3000; it++)
        {
            Frame bestF = null;
            BeamSec bestS = null;
            double bestScore = 0;
            double[] bestInc = null;
            foreach (var kv in cur)
            {
                Frame f = kv.Key;
                BeamSec s = kv.Value;
                if (_frozen.Contains(f)) continue;
                BeamSec prev = BeamPrev(f, s);
                // A beam must still carry its analysed moments and shear at full target (margin
                // 0), and frozen beams never trim.
                if (prev == null || !StrengthOk(ck, f, s, prev, 0)) continue;
                double[] p0 = Props(s.B, s.H), p1 = Props(prev.B, prev.H);
                var inc = new double[cons.Count];
                bool fits = true;
                double use = 0;
                for (int i = 0; i < cons.Count; i++)
                {
                    double[] w;
                    if (!cons[i].Item2.TryGetValue(f, out w)) continue;
                    // Predicted drift increase is share × (old/new property − 1) per block.
                    // Example: a major-bending share of 0.10 going from 300×600 to 300×550 gives
                    // 0.10·((600/550)³ − 1) ≈ 0.030.
                    for (int j = 0; j < 4; j++) inc[i] += w[j] * (p0[j] / p1[j] - 1);
                    if (inc[i] > slack[i]) { fits = false; break; }
                    // use is the largest fraction of any positive slack consumed; a move touching
                    // no constraint uses almost none and scores very high.
                    if (slack[i] > 1e-9) use = Math.Max(use, inc[i] / slack[i]);
                }
                if (!fits) continue;
                // Score is concrete volume saved (mm² × 1e-6 × length) divided by slack use.
                double score = (s.Ag - prev.Ag) * 1e-6 * f.Length / Math.Max(1e-6, use);
                if (score > bestScore) { bestScore = score; bestF = f; bestS = prev; bestInc = inc; }
            }
            // No beam fits any more, so the accumulated choices are applied.
            if (bestF == null) break;
            for (int i = 0; i < cons.Count; i++) slack[i] -= bestInc[i];
            // The chosen beam's shares are scaled by old/new properties, so a second step on the
            // same beam is predicted from its new size.
            double[] q0 = Props(cur[bestF].B, cur[bestF].H), q1 = Props(bestS.B, bestS.H);
            foreach (var con in cons)
            {
                double[] w;
                if (con.Item2.TryGetValue(bestF, out w))
                    for (int j = 0; j < 4; j++) w[j] *= q0[j] / q1[j];
            }
            cur[bestF] = bestS;
        }
        int changed = 0;
        foreach (var kv in cur)
        {
            if (kv.Value.Name == D.Beam[kv.Key].Name) continue;
            Change(kv.Key, D.Beam[kv.Key].Name, kv.Value.Name, "trim");
            D.Beam[kv.Key] = kv.Value;
            // Trimmed beams are remembered, so a later growth for any other reason freezes them.
            _trimmed.Add(kv.Key);
            changed++;
        }
        // The predicted worst ratio is target minus the smallest remaining slack.
        Say("   trim: " + changed + " beams one or more sizes down, predicted worst drift "
            + cons.Select((c, j) => S.T(S.DriftTarget) - slack[j]).DefaultIfEmpty(0).Max().ToString("0.000", C));
        return changed;
    }

    /// scratch start: beams at their minimum depth, columns at the floor, then columns sized by Pu
    public void InitialGuess()
    {
        // Beams start at their minimum depth and columns at the floor; one analysis then sizes
        // each column from its largest axial load, and Cascade restores the hierarchy.
        var sw = Stopwatch.StartNew();
        double fy = D.Beam.Count > 0 ? D.Beam.Values.Max(x => x.Fy) : 0;
        foreach (var f in D.Beam.Keys.ToList())
        {
            BeamSec cur = D.Beam[f];
            // The required minimum depth is rounded up to the depth step with a 1e-9 tolerance, so
            // an exact multiple is not bumped a step.
            double hMin = Math.Ceiling(Checks.BeamMinDepth(M, f, fy, (DesignModel)null, S.FrameType) / S.BeamDepthStep - 1e-9) * S.BeamDepthStep;
            // The minimum depth wins over the story cap. Example: step 50, BeamMinDepth 400, cap
            // 600, computed 437 gives hMin 450 and h = min(450, 600) = 450.
            double h = Math.Min(Math.Max(S.BeamMinDepth, hMin), Math.Max(S.BeamCap(f.Story), hMin));
            // Special frames need width ≥ 0.3·h rounded up to 50: h 450 gives 150, so BeamMinWidth
            // usually controls.
            double b = Math.Max(S.BeamMinWidth, S.FrameType == "special" ? Math.Ceiling(0.3 * h / 50 - 1e-9) * 50 : 0);
            D.Beam[f] = Beam(cur, b, h);
        }
        double floor = S.ColumnFloor;
        // Every column starts at the floor in both directions, with its smallest layout.
        foreach (var f in D.Col.Keys.ToList()) D.Col[f] = LeastCol(D.Col[f], floor, floor);
        D.Push();
        Analysis an;
        double sec;
        var res = Engine.Analyze(M, Opt, out an, out sec);
        AnalysisSeconds += sec; Analyses++;
        var ck = Checks.Run(an, res, Cb, D, S);
        int byAxial = 0;
        foreach (var f in D.Col.Keys.ToList())
        {
            ColSec s = D.Col[f];
            List<double[]> rows;
            if (!ck.PmmRows.TryGetValue(f, out rows) || rows.Count == 0 || s.Fc <= 0) continue;
            // Pu is the largest first entry over the column's PMM rows; columns without rows or
            // with f'c ≤ 0 keep the floor size.
            double pu = rows.Max(r => r[0]);
            // Square side from Pu ÷ (GuessAxial·f'c), rounded up to the column step. Example: Pu
            // 2e6, GuessAxial 0.35, Fc 30 gives √190476 ≈ 436, so 450 with a 50 step.
            double side = Math.Ceiling(Math.Sqrt(Math.Max(0, pu) / (S.GuessAxial * s.Fc)) / S.ColumnStep - 1e-9) * S.ColumnStep;
            side = Math.Min(S.ColumnMax, Math.Max(floor, side));
            // Only a side larger than the current B grows the column; it is then clamped between
            // the floor and ColumnMax.
            if (side > s.B + 1)
            {
                D.Col[f] = LeastCol(s, side, side);
                byAxial++;
            }
        }
        // The count of columns raised by the hierarchy is reported separately from those raised by
        // axial load.
        int byHierarchy = Cascade();
        D.Push();
        // Columns count their full length, beams their clear length between the end offsets.
        double concrete = D.Col.Sum(k => k.Value.Ag * 1e-6 * k.Key.Length)
            + D.Beam.Sum(k => k.Value.Ag * 1e-6 * (k.Key.Length - k.Key.OffI - k.Key.OffJ));
        Say("start (scratch): engine guess — beams "
            + string.Join(", ", D.Beam.Values.GroupBy(x => x.Name).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Count() + "×" + g.Key))
            + "; columns "
            + string.Join(", ", D.Col.Values.GroupBy(x => x.Dims).OrderByDescending(g => g.Count()).Take(5).Select(g => g.Count() + "×" + g.Key))
            + " (" + byAxial + " above the " + (floor / 10).ToString("0", C) + " cm floor by Pu ÷ " + S.GuessAxial.ToString("0.00", C)
            + "f'c, " + byHierarchy + " by the hierarchy); concrete ≈ " + concrete.ToString("0.0", C) + " m³, "
            + sw.Elapsed.TotalSeconds.ToString("0.0", C) + " s");
    }

    /// smallest layout of b×h; one column step larger when none fits
    private ColSec LeastCol(ColSec p, double b, double h)
    {
        // Layouts are cached by size, cover and materials, and the smallest is picked with the
        // Capacity.Smaller comparator.
        string key = b + "x" + h + "|" + p.Cover + "|" + p.Fc + "|" + p.Fy;
        List<ColSec> lay;
        if (!_layouts.TryGetValue(key, out lay))
            _layouts[key] = lay = Capacity.Layouts(new ColSec
            {
                B = b, H = h, Cover = p.Cover, TieDia = p.TieDia, TieSpacing = p.TieSpacing,
                FyTie = p.FyTie, Fc = p.Fc, Fy = p.Fy, Proto = p.Proto
            }, S.ColRhoMax);
        var sorted = lay.ToList();
        sorted.Sort(Capacity.Smaller);
        // A size with no layout retries one column step larger on both sides, as often as needed.
        if (sorted.Count <= 0) return LeastCol(p, b + S.ColumnStep, h + S.ColumnStep);
        return sorted[0];
    }

    public string CapNote()
    {
        // Counts input beams deeper than their story cap and columns whose larger side exceeds
        // ColumnMax; null when none are over.
        int beams = D.Beam.Count(k => k.Value.H > S.BeamCap(k.Key.Story) + 1);
        int cols = D.Col.Count(k => Math.Max(k.Value.B, k.Value.H) > S.ColumnMax + 1);
        if (beams + cols == 0) return null;
        return "⚠ input above the caps: " + beams + " beams deeper than BeamMaxDepth " + S.BeamMaxDepth.ToString("0", C) + " mm"
            + (string.IsNullOrEmpty(S.BeamDepthCaps) ? "" : " (or the story cap)") + ", " + cols + " columns over ColumnMax "
            + S.ColumnMax.ToString("0", C) + " mm"
            + (S.Scratch ? " — scratch does not start from them." : " — with user-min they have no larger candidate and cannot shrink.");
    }

    /// grow only the given columns and beams for their strength failures; changed members are frozen
    public int GrowForWall25(Checks ck, ICollection<Frame> cols, ICollection<Frame> beams)
    {
        // The checks passed in are edited: PMM, beam ρ and beam shear entries are removed for
        // every member not listed, so the steps below touch only the given members.
        var cs = new HashSet<Frame>(cols);
        var bs = new HashSet<Frame>(beams);
        foreach (var f in ck.Pmm.Keys.Where(x => !cs.Contains(x)).ToList()) ck.Pmm.Remove(f);
        foreach (var f in ck.BeamRho.Keys.Where(x => !bs.Contains(x)).ToList()) ck.BeamRho.Remove(f);
        foreach (var f in ck.BeamShear.Keys.Where(x => !bs.Contains(x)).ToList()) ck.BeamShear.Remove(f);
        // Section names of every beam and column before the steps; any member whose name differs
        // afterwards is frozen, including lower columns changed by Cascade.
        var before = D.Beam.ToDictionary(k => k.Key, k => k.Value.Name)
            .Concat(D.Col.ToDictionary(k => k.Key, k => k.Value.Name))
            .ToDictionary(k => k.Key, k => k.Value);
        // Every change made inside is logged with the "wall25 " prefix; the finally block restores
        // the empty prefix even if a step throws.
        _why = "wall25 ";
        _jRound.Clear();
        // Dropping the snapshot means Run cannot later restore a design from before these changes.
        ResetBest();
        int changed;
        try
        {
            // Beam ρ first, then shear on the resulting beams, then PMM, and finally Cascade for
            // the hierarchy.
            changed = BeamStep(ck) + ShearStep(ck) + PmmStep(ck) + Cascade();
        }
        finally
        {
            _why = "";
        }
        foreach (var kv in before)
            if ((D.Beam.ContainsKey(kv.Key) ? D.Beam[kv.Key].Name : D.Col[kv.Key].Name) != kv.Value)
                _frozen.Add(kv.Key);
        Say("   wall25: " + cs.Count + " columns, " + bs.Count + " beams over the limit → " + changed + " section changes (frozen against shrinking)");
        return changed;
    }

    /// scratch: shrink beams, beam lines and columns by the best saving per drift slack used
    private int ShrinkStep(Checks ck)
    {
        // Like TrimStep but in scratch mode: beams, beam lines and columns compete for the same
        // drift slack, and each member moves at most two steps per pass.
        _propsAtShare.Clear();
        var sw = Stopwatch.StartNew();
        // The shrink margin tightens every limit a shrunken member must meet; with OPT_EXP_SHRINK
        // not set to 0 it is a fixed 0.025.
        double mg = ExpShrink ? 0.025 : S.ShrinkMargin;
        var cons = Sensitivities(ck, ck.Drift.Where(k => k.Value > 0.3));
        // Slack is measured against S.T(DriftTarget − mg), keeping the predicted drift a margin
        // below the target.
        double[] slack = cons.Select(c => S.T(S.DriftTarget - mg) - c.Item1[1]).ToArray();
        var curB = D.Beam.ToDictionary(k => k.Key, k => k.Value);
        var curC = D.Col.ToDictionary(k => k.Key, k => k.Value);
        var steps = new Dictionary<Frame, int>();
        var colOpts = new Dictionary<Frame, List<ColSec>>();
        // Column options are built lazily and cached per frame; entries are dropped when the
        // column or a neighbour changes, since the support checks depend on both.
        Func<Frame, List<ColSec>> options = f =>
        {
            List<ColSec> o;
            if (!colOpts.TryGetValue(f, out o)) colOpts[f] = o = ColShrinkOptions(ck, f, curC);
            return o;
        };
        // Beams in a group only shrink together as a whole line, never one by one.
        var groups = BeamGroups != null ? BeamGroups() : null;
        var grouped = groups != null ? new HashSet<Frame>(groups.SelectMany(g => g)) : new HashSet<Frame>();
        // drift increase per constraint; null when one exceeds its slack
        Func<Frame, double[], double[], double[]> inc = (f, p0, p1) =>
        {
            // A constraint already over target has its slack treated as 0, so only moves that add
            // no drift there survive.
            var r = new double[cons.Count];
            for (int i = 0; i < cons.Count; i++)
            {
                double[] w;
                if (!cons[i].Item2.TryGetValue(f, out w)) continue;
                for (int j = 0; j < 4; j++) r[i] += w[j] * (p0[j] / p1[j] - 1);
                if (r[i] > Math.Max(0, slack[i]) + 1e-12) return null;
            }
            return r;
        };
        Func<double[], double> use = v =>
        {
            // The largest fraction of positive slack used by a move; constraints without slack do
            // not count.
            double m = 0;
            for (int i = 0; i < v.Length; i++)
                if (slack[i] > 1e-9) m = Math.Max(m, v[i] / slack[i]);
            return m;
        };
        Func<Frame, BeamSec, BeamSec, double> steelSaved = (f, big, small) =>
        {
            // Steel saving from the moment demand: the change in required top and bottom steel
            // times SteelCostRatio, times 0.75, in the same volume units; 0 when there are no
            // moments or the area cannot be computed.
            double[] mom;
            if (!ck.BeamMoments.TryGetValue(f, out mom)) return 0;
            double a0 = Capacity.BeamAs(mom[0], big.B, big.H - big.CoverTop, big.Fc, big.Fy);
            double a1 = Capacity.BeamAs(mom[1], big.B, big.H - big.CoverBot, big.Fc, big.Fy);
            double b0 = Capacity.BeamAs(mom[0], small.B, small.H - small.CoverTop, small.Fc, small.Fy);
            double b1 = Capacity.BeamAs(mom[1], small.B, small.H - small.CoverBot, small.Fc, small.Fy);
            if (double.IsNaN(a0) || double.IsNaN(a1) || double.IsNaN(b0) || double.IsNaN(b1)) return 0;
            return S.SteelCostRatio * (a0 + a1 - (b0 + b1)) * 0.75 * 1e-6 * f.Length;
        };
        // Greedy loop capped at 3000 iterations; each iteration applies the best single beam, beam
        // line or column move.
        for (int it = 0; it < 3000; it++)
        {
            Frame bestF = null;
            object bestS = null;
            double bestScore = 0;
            double[] bestInc = null;
            List<Frame> bestGroup = null;
            foreach (var kv in curB)
            {
                Frame f = kv.Key;
                BeamSec s = kv.Value;
                // Grouped beams are handled with their line below; frozen beams and beams already
                // moved twice this pass are skipped.
                if (grouped.Contains(f) || _frozen.Contains(f)) continue;
                int done;
                if (steps.TryGetValue(f, out done) && done >= 2) continue;
                foreach (var cand in BeamShrinkCandidates(f, s))
                {
                    // Strength is checked against D.Beam, the analysed section, with the margin
                    // mg.
                    if (!StrengthOk(ck, f, D.Beam[f], cand, mg)) continue;
                    double[] v = inc(f, Props(s.B, s.H), Props(cand.B, cand.H));
                    if (v == null) continue;
                    double saved = (s.Ag - cand.Ag) * 1e-6 * f.Length + steelSaved(f, s, cand);
                    // Moves saving 0.005 or less are ignored.
                    if (saved <= 0.005) continue;
                    double score = saved / Math.Max(1e-6, use(v));
                    if (score > bestScore) { bestScore = score; bestF = f; bestS = cand; bestInc = v; bestGroup = null; }
                }
            }
            // A line moves only when all its beams share one section, none is frozen or already
            // moved twice, and every beam passes strength.
            if (groups != null)
                foreach (var grp in groups)
                {
                    if (grp.Count == 0 || grp.Any(m => _frozen.Contains(m) || steps.TryGetValue(m, out var st) && st >= 2)) continue;
                    BeamSec cur = curB[grp[0]];
                    if (grp.Any(m => curB[m].Name != cur.Name)) continue;
                    foreach (var prev in BeamShrinkCandidates(grp[0], cur))
                    {
                        if (!grp.All(m => StrengthOk(ck, m, D.Beam[m], prev, mg))) continue;
                        var sum = new double[cons.Count];
                        bool fits = true;
                        double saved = 0;
                        foreach (var m in grp)
                        {
                            double[] v = inc(m, Props(cur.B, cur.H), Props(prev.B, prev.H));
                            if (v == null) { fits = false; break; }
                            for (int i = 0; i < sum.Length; i++) sum[i] += v[i];
                            saved += (cur.Ag - prev.Ag) * 1e-6 * m.Length + steelSaved(m, cur, prev);
                        }
                        if (!fits || saved <= 0.005) continue;
                        // Each beam's own increase fits, and the summed increase of the whole line
                        // must also fit every slack.
                        for (int i = 0; i < sum.Length && fits; i++)
                            if (sum[i] > Math.Max(0, slack[i]) + 1e-12) fits = false;
                        if (!fits) continue;
                        double score = saved / Math.Max(1e-6, use(sum));
                        if (score > bestScore) { bestScore = score; bestF = grp[0]; bestS = prev; bestInc = sum; bestGroup = grp; }
                    }
                }
            // For each column only the first option that fits the slack is scored, and options are
            // cheapest first; designed and frozen columns never shrink.
            foreach (var kv in curC)
            {
                Frame f = kv.Key;
                ColSec s = kv.Value;
                if (_frozen.Contains(f) || s.Designed) continue;
                int done;
                if (steps.TryGetValue(f, out done) && done >= 2) continue;
                foreach (var cand in options(f))
                {
                    double[] v = inc(f, Props(s.B, s.H), Props(cand.B, cand.H));
                    if (v == null) continue;
                    double score = (Cost(s) - Cost(cand)) * 1e-6 * f.Length / Math.Max(1e-6, use(v));
                    if (score > bestScore) { bestScore = score; bestF = f; bestS = cand; bestInc = v; bestGroup = null; }
                    break;
                }
            }
            if (bestF == null) break;
            // The chosen move consumes its predicted increase from every slack.
            for (int i = 0; i < cons.Count; i++) slack[i] -= bestInc[i];
            // Shares of every moved member are rescaled to the new properties, and its step count
            // grows by one.
            if (bestGroup != null)
            {
                foreach (var m in bestGroup)
                {
                    double[] p0 = Props(curB[m].B, curB[m].H);
                    curB[m] = (BeamSec)bestS;
                    double[] p1 = Props(curB[m].B, curB[m].H);
                    foreach (var con in cons)
                    {
                        double[] w;
                        if (con.Item2.TryGetValue(m, out w))
                            for (int j = 0; j < 4; j++) w[j] *= p0[j] / p1[j];
                    }
                    int cnt;
                    steps[m] = steps.TryGetValue(m, out cnt) ? cnt + 1 : 1;
                }
            }
            else
            {
                double[] p0, p1;
                if (bestS is BeamSec)
                {
                    p0 = Props(curB[bestF].B, curB[bestF].H);
                    curB[bestF] = (BeamSec)bestS;
                    p1 = Props(curB[bestF].B, curB[bestF].H);
                }
                else
                {
                    p0 = Props(curC[bestF].B, curC[bestF].H);
                    curC[bestF] = (ColSec)bestS;
                    p1 = Props(curC[bestF].B, curC[bestF].H);
                    // Options of this column and of the columns directly above and below are
                    // dropped, since support checks tie neighbours together.
                    colOpts.Remove(bestF);
                    Frame nb;
                    if (D.Upper.TryGetValue(bestF, out nb)) colOpts.Remove(nb);
                    if (D.Lower.TryGetValue(bestF, out nb)) colOpts.Remove(nb);
                }
                foreach (var con in cons)
                {
                    double[] w;
                    if (con.Item2.TryGetValue(bestF, out w))
                        for (int j = 0; j < 4; j++) w[j] *= p0[j] / p1[j];
                }
                int cnt;
                steps[bestF] = steps.TryGetValue(bestF, out cnt) ? cnt + 1 : 1;
            }
        }
        int beamsDown = 0, colsDown = 0;
        foreach (var kv in curB)
        {
            if (kv.Value.Name == D.Beam[kv.Key].Name) continue;
            Change(kv.Key, D.Beam[kv.Key].Name, kv.Value.Name, "shrink");
            D.Beam[kv.Key] = kv.Value;
            // Shrunk members are marked trimmed, so growing them again for another reason freezes
            // them.
            _trimmed.Add(kv.Key);
            beamsDown++;
        }
        foreach (var kv in curC)
        {
            if (kv.Value.Name == D.Col[kv.Key].Name) continue;
            Change(kv.Key, D.Col[kv.Key].Name, kv.Value.Name, "shrink");
            D.Col[kv.Key] = kv.Value;
            _trimmed.Add(kv.Key);
            colsDown++;
        }
        // The predicted worst drift is the margin target minus the smallest remaining slack.
        Say("   shrink: " + beamsDown + " beams, " + colsDown + " columns one or two sizes down (frozen " + _frozen.Count
            + "), predicted worst drift "
            + cons.Select((c, j) => S.T(S.DriftTarget - mg) - slack[j]).DefaultIfEmpty(0).Max().ToString("0.000", C)
            + ", " + sw.Elapsed.TotalSeconds.ToString("0.0", C) + " s");
        return beamsDown + colsDown;
    }

    /// stiffness swaps: a shrink that alone breaks the drift slack, paired with a cheaper grow that restores it
    private int OcSwapStep(Checks ck)
    {
        // Swaps pair a shrink that alone would break some drift slack with a grow elsewhere that
        // restores it, when the net saving is worth it.
        _propsAtShare.Clear();
        var cons = Sensitivities(ck, ck.Drift.Where(k => k.Value > 0.3));
        if (cons.Count == 0) return 0;
        double mg = ExpShrink ? 0.025 : S.ShrinkMargin;
        // Slack here is measured against the full target without the shrink margin, while strength
        // checks for shrinks still use mg.
        double[] slack = cons.Select(c => S.T(S.DriftTarget) - c.Item1[1]).ToArray();
        var curB = D.Beam.ToDictionary(k => k.Key, k => k.Value);
        var curC = D.Col.ToDictionary(k => k.Key, k => k.Value);
        var groups = BeamGroups != null ? BeamGroups() : null;
        var grouped = groups != null ? new HashSet<Frame>(groups.SelectMany(g => g)) : new HashSet<Frame>();
        // (members, is beam, new section, volume saved or added, drift change per constraint)
        var shrinks = new List<Tuple<List<Frame>, bool, object, double, double[]>>();
        // Shrink candidates: one size down for each free single beam, each beam line and each
        // column. Beam savings count concrete only, and candidates saving 0.01 or less are
        // dropped.
        foreach (var kv in curB)
        {
            Frame f = kv.Key;
            BeamSec s = kv.Value;
            if (grouped.Contains(f) || _frozen.Contains(f)) continue;
            BeamSec prev = BeamPrev(f, s);
            if (prev == null || !StrengthOk(ck, f, s, prev, mg)) continue;
            var inc = new double[cons.Count];
            double[] p0 = Props(s.B, s.H), p1 = Props(prev.B, prev.H);
            for (int i = 0; i < cons.Count; i++)
            {
                double[] w;
                if (cons[i].Item2.TryGetValue(f, out w))
                    for (int j = 0; j < 4; j++) inc[i] += w[j] * (p0[j] / p1[j] - 1);
            }
            double saved = (s.Ag - prev.Ag) * 1e-6 * f.Length;
            if (saved > 0.01) shrinks.Add(Tuple.Create(new List<Frame> { f }, true, (object)prev, saved, inc));
        }
        if (groups != null)
            foreach (var grp in groups)
            {
                if (grp.Count == 0 || grp.Any(m => _frozen.Contains(m))) continue;
                BeamSec cur = curB[grp[0]];
                if (grp.Any(m => curB[m].Name != cur.Name)) continue;
                BeamSec prev = BeamPrev(grp[0], cur);
                if (prev == null || !grp.All(m => StrengthOk(ck, m, curB[m], prev, mg))) continue;
                var inc = new double[cons.Count];
                double saved = 0;
                double[] p0 = Props(cur.B, cur.H), p1 = Props(prev.B, prev.H);
                foreach (var m in grp)
                {
                    for (int i = 0; i < cons.Count; i++)
                    {
                        double[] w;
                        if (cons[i].Item2.TryGetValue(m, out w))
                            for (int j = 0; j < 4; j++) inc[i] += w[j] * (p0[j] / p1[j] - 1);
                    }
                    saved += (cur.Ag - prev.Ag) * 1e-6 * m.Length;
                }
                if (saved > 0.01) shrinks.Add(Tuple.Create(grp, true, (object)prev, saved, inc));
            }
        // For columns only the cheapest shrink option is considered, costed by Ag +
        // SteelCostRatio·As.
        foreach (var kv in curC)
        {
            Frame f = kv.Key;
            ColSec s = kv.Value;
            if (_frozen.Contains(f) || s.Designed) continue;
            var opts = ColShrinkOptions(ck, f, curC);
            if (opts.Count == 0) continue;
            ColSec down = opts[0];
            var inc = new double[cons.Count];
            double[] p0 = Props(s.B, s.H), p1 = Props(down.B, down.H);
            for (int i = 0; i < cons.Count; i++)
            {
                double[] w;
                if (cons[i].Item2.TryGetValue(f, out w))
                    for (int j = 0; j < 4; j++) inc[i] += w[j] * (p0[j] / p1[j] - 1);
            }
            double saved = (Cost(s) - Cost(down)) * 1e-6 * f.Length;
            if (saved > 0.01) shrinks.Add(Tuple.Create(new List<Frame> { f }, false, (object)down, saved, inc));
        }
        // No shrink to pair, so nothing to swap.
        if (shrinks.Count == 0) return 0;

        // Grow candidates: one size up for each beam line, for each single beam with a drift
        // share, and for each such column with its up, B-side and H-side steps.
        var grows = new List<Tuple<List<Frame>, bool, object, double, double[]>>();
        if (groups != null)
            foreach (var grp in groups)
            {
                if (grp.Count == 0) continue;
                BeamSec nx = NextBeam(curB[grp[0]], grp[0]);
                // A line is skipped when the next section would deepen any of its beams beyond the
                // span rule.
                if (nx == null || grp.Any(m => !SpanOk(m, nx) && nx.H > curB[m].H)) continue;
                var gain = new double[cons.Count];
                double cost = 0;
                foreach (var m in grp)
                {
                    BeamSec s = curB[m];
                    // Beams in the line already as large as the next section add no cost and no
                    // gain.
                    if (nx.Ag <= s.Ag + 1) continue;
                    double[] p0 = Props(s.B, s.H), p1 = Props(nx.B, nx.H);
                    for (int i = 0; i < cons.Count; i++) gain[i] += Gain(cons[i].Item2, m, p0, p1);
                    cost += (nx.Ag - s.Ag) * 1e-6 * m.Length;
                }
                if (cost > 1e-6 && gain.Any(x => x > 1e-6))
                    grows.Add(Tuple.Create(grp, true, (object)nx, cost, gain));
            }
        // Only members with a drift share in some constraint are candidates, since others give no
        // gain.
        foreach (var f in cons.SelectMany(c => c.Item2.Keys).Distinct())
        {
            if (grouped.Contains(f)) continue;
            if (curB.ContainsKey(f))
            {
                BeamSec s = curB[f];
                BeamSec nx = NextBeam(s, f);
                if (nx == null) continue;
                var gain = new double[cons.Count];
                double[] p0 = Props(s.B, s.H), p1 = Props(nx.B, nx.H);
                for (int i = 0; i < cons.Count; i++) gain[i] = Gain(cons[i].Item2, f, p0, p1);
                double cost = (nx.Ag - s.Ag) * 1e-6 * f.Length;
                if (cost > 1e-6 && gain.Any(x => x > 1e-6))
                    grows.Add(Tuple.Create(new List<Frame> { f }, true, (object)nx, cost, gain));
            }
            else if (curC.ContainsKey(f))
            {
                ColSec s = curC[f];
                // Column cost includes the upsizes forced on the chain below; an unsupported chain
                // (double.MaxValue) or a non-positive cost is skipped.
                var ups = new List<ColSec> { NextCol(s), NextColSide(s, f, true), NextColSide(s, f, false) };
                foreach (var up in ups.Where(x => x != null).Distinct())
                {
                    double cost = CascadeCostDelta(f, up, curC) * 1e-6;
                    if (cost <= 1e-6 || cost > 1e9) continue;
                    var gain = new double[cons.Count];
                    double[] p0 = Props(s.B, s.H), p1 = Props(up.B, up.H);
                    for (int i = 0; i < cons.Count; i++) gain[i] = Gain(cons[i].Item2, f, p0, p1);
                    var chain = new List<Frame> { f };
                    ColSec prevUp = up;
                    Frame at = f;
                    // The lower columns that must grow also add their stiffness gain, and they
                    // join the chain so they cannot be reused in the same pass.
                    while (true)
                    {
                        Frame lo;
                        if (!D.Lower.TryGetValue(at, out lo)) break;
                        ColSec loCur = curC[lo];
                        if (Capacity.Supports(loCur, prevUp)) break;
                        ColSec sup = ColCandidates(loCur).FirstOrDefault(x => Capacity.Supports(x, prevUp));
                        if (sup == null) break;
                        double[] q0 = Props(loCur.B, loCur.H), q1 = Props(sup.B, sup.H);
                        for (int i = 0; i < cons.Count; i++) gain[i] += Gain(cons[i].Item2, lo, q0, q1);
                        chain.Add(lo);
                        prevUp = sup;
                        at = lo;
                    }
                    if (gain.Any(x => x > 1e-6))
                        grows.Add(Tuple.Create(chain, false, (object)up, cost, gain));
                }
            }
        }

        // Members already used by an applied swap are excluded from later swaps in this pass.
        var used = new HashSet<Frame>();
        int swaps = 0;
        double saving = 0;
        // At most three swaps per pass, each picking the pair with the largest net saving above
        // 0.05.
        for (int round = 0; round < 3; round++)
        {
            Tuple<List<Frame>, bool, object, double, double[]> bestShrink = null, bestGrow = null;
            double bestNet = 0.05;
            foreach (var sh in shrinks)
            {
                // Only shrinks that overrun at least one slack are paired here; shrinks that
                // already fit belong to ShrinkStep.
                if (sh.Item1.Any(used.Contains)) continue;
                bool over = false;
                for (int i = 0; i < cons.Count; i++)
                    if (sh.Item5[i] > slack[i] + 1e-9) { over = true; break; }
                if (!over) continue;
                foreach (var gr in grows)
                {
                    double net = sh.Item4 - gr.Item4;
                    // A grow may not touch the shrink's own members or members already used.
                    if (net <= bestNet || gr.Item1.Any(used.Contains) || gr.Item1.Any(sh.Item1.Contains)) continue;
                    bool fits = true;
                    // The shrink's increase minus the grow's gain must fit every slack.
                    for (int i = 0; i < cons.Count; i++)
                        if (sh.Item5[i] - gr.Item5[i] > slack[i] + 1e-9) { fits = false; break; }
                    if (fits) { bestNet = net; bestShrink = sh; bestGrow = gr; }
                }
            }
            if (bestShrink == null || bestGrow == null) break;
            if (bestShrink.Item2)
            {
                foreach (var f in bestShrink.Item1)
                {
                    Change(f, D.Beam[f].Name, ((BeamSec)bestShrink.Item3).Name, "oc-swap-shrink");
                    D.Beam[f] = (BeamSec)bestShrink.Item3;
                    _trimmed.Add(f);
                    used.Add(f);
                }
            }
            else
            {
                Frame f = bestShrink.Item1[0];
                Change(f, D.Col[f].Name, ((ColSec)bestShrink.Item3).Name, "oc-swap-shrink");
                D.Col[f] = (ColSec)bestShrink.Item3;
                _trimmed.Add(f);
                used.Add(f);
            }
            if (bestGrow.Item2)
            {
                foreach (var f in bestGrow.Item1)
                {
                    // Beams in a grown line that are already as large as the new section are left
                    // unchanged.
                    if (((BeamSec)bestGrow.Item3).Ag > D.Beam[f].Ag + 1)
                    {
                        Change(f, D.Beam[f].Name, ((BeamSec)bestGrow.Item3).Name, "oc-swap-grow");
                        D.Beam[f] = (BeamSec)bestGrow.Item3;
                    }
                    used.Add(f);
                }
            }
            else
            {
                Frame f = bestGrow.Item1[0];
                Change(f, D.Col[f].Name, ((ColSec)bestGrow.Item3).Name, "oc-swap-grow");
                D.Col[f] = (ColSec)bestGrow.Item3;
                used.Add(f);
                // Cascade applies the lower upsizes whose cost and gain the grow candidate already
                // counted.
                Cascade();
            }
            // Slack is updated by the net predicted change, so the next swap sees what this one
            // used.
            for (int i = 0; i < cons.Count; i++) slack[i] -= bestShrink.Item5[i] - bestGrow.Item5[i];
            saving += bestNet;
            swaps++;
        }
        if (swaps > 0)
            Say("   oc-swap: " + swaps + " stiffness swaps applied, predicted net saving " + saving.ToString("0.00", C) + " m³ eq");
        return swaps;
    }

    /// cheaper column sections one step around the current one that still pass strength, hierarchy,
    /// strong column–weak beam, joint shear and column shear, cheapest first
    private List<ColSec> ColShrinkOptions(Checks ck, Frame f, Dictionary<Frame, ColSec> curC)
    {
        // For a column, this returns the cheapest passing layout for each of seven nearby sizes,
        // sorted by cost. The sizes are the current one with different steel, one step smaller on
        // a side, and trades one step down on one side and up on the other.
        var opts = new List<ColSec>();
        ColSec cur = curC[f];
        double mg = ExpShrink ? 0.025 : S.ShrinkMargin;
        double floor = S.ColumnFloor;
        // The PMM limit is S.T((0.96 or PmmTarget) − mg).
        double lim = S.T((ExpShrink ? 0.96 : S.PmmTarget) - mg);
        Frame up;
        D.Upper.TryGetValue(f, out up);
        Frame lo;
        D.Lower.TryGetValue(f, out lo);
        ColSec upper = up != null ? curC[up] : null;
        ColSec lower = lo != null ? curC[lo] : null;
        List<double[]> rows;
        // Without PMM rows there is nothing to check against, so a column with no rows gets no
        // shrink options.
        if (!ck.PmmRows.TryGetValue(f, out rows) || rows.Count == 0) return opts;
        // The 24 rows most critical for the current section by Bresler's ratio stand in for the
        // full set, which keeps each candidate's check short.
        var top = rows.OrderByDescending(r => Capacity.Bresler(cur, cur.As, new[] { r })).Take(24).ToList();
        double pmin = rows.Min(r => r[0]);
        double pmax = rows.Max(r => r[0]);
        // Nominal moment about an axis, taken as the smaller value at the least and the greatest
        // axial load in the rows.
        Func<ColSec, bool, double> mn = (s, major) => Math.Min(Capacity.MnAxis(s, pmin, major), Capacity.MnAxis(s, pmax, major));
        // The lower column's rows feed the B/C check at the joint below.
        var rowsLo = lo != null && ck.PmmRows.ContainsKey(lo) ? ck.PmmRows[lo] : null;
        var dims = new List<double[]>
        {
            new[] { cur.B, cur.H },
            new[] { cur.B - S.ColumnStep, cur.H },
            new[] { cur.B, cur.H - S.ColumnStep },
            new[] { cur.B - S.ColumnStep, cur.H + S.ColumnStep },
            new[] { cur.B + S.ColumnStep, cur.H - S.ColumnStep },
            new[] { cur.B + S.ColumnStep, cur.H },
            new[] { cur.B, cur.H + S.ColumnStep },
        };
        // The current aspect ratio is allowed as a limit, so an existing elongated section can
        // still get options.
        double aspect = Math.Max(cur.B, cur.H) / Math.Min(cur.B, cur.H);
        foreach (var dm in dims)
        {
            double b = dm[0], h = dm[1];
            // Sizes below the floor or above ColumnMax are skipped.
            if (Math.Min(b, h) < floor - 1 || Math.Max(b, h) > S.ColumnMax + 1) continue;
            // The frame's cap applies only when a side grows.
            if ((b > cur.B + 1 || h > cur.H + 1) && !S.ColumnCapOk(f, b, h)) continue;
            // Aspect limit is the larger of MaxAspect and the current aspect, with 0.01 of
            // tolerance.
            if (Math.Max(b, h) / Math.Min(b, h) > Math.Max(MaxAspect, aspect) + 0.01) continue;
            string key = b + "x" + h + "|" + cur.Cover + "|" + cur.Fc + "|" + cur.Fy;
            List<ColSec> lay;
            if (!_layouts.TryGetValue(key, out lay))
                _layouts[key] = lay = Capacity.Layouts(new ColSec
                {
                    B = b, H = h, Cover = cur.Cover, TieDia = cur.TieDia, TieSpacing = cur.TieSpacing,
                    FyTie = cur.FyTie, Fc = cur.Fc, Fy = cur.Fy, Proto = cur.Proto
                }, S.ColRhoMax);
            // Layouts are walked cheapest first; the first that passes every check is the option
            // for this size.
            foreach (var x in lay.OrderBy(c => Cost(c)))
            {
                // Once a layout is not cheaper than the current section by more than 1, no later
                // one can be either.
                if (Cost(x) >= Cost(cur) - 1) break;
                // The candidate must support the column above and be supported by the one below,
                // and meet PMM by both Bresler and the capacity ratio on the critical rows.
                if (!Capacity.Supports(x, upper) || !Capacity.Supports(lower, x)
                    || Capacity.Bresler(x, x.As, top) > lim || Capacity.Ratio(x, x.As, top) > lim) continue;
                if (S.CheckScwb && !BcOk(ck, f, cur, x, upper, lo, lower, rowsLo, mn, mg)) continue;
                double[] js;
                // Joint shear scales inversely with area. Example: a ratio of 0.8 at 500×500
                // becomes 0.8·250000/225000 ≈ 0.889 at 450×500, checked against S.T(0.95 − mg).
                if (ck.Js.TryGetValue(f, out js) && js.Max() * cur.B * cur.H / (x.B * x.H) > S.T(0.95 - mg)) continue;
                // TiesFor may return a re-tied copy of the layout; null means even the best ties
                // cannot carry the column shear.
                ColSec tied = TiesFor(ck, f, x, mg);
                if (tied != null) { opts.Add(tied); break; }
            }
        }
        opts.Sort((a, c) => Cost(a).CompareTo(Cost(c)));
        return opts;
    }

    /// strong column–weak beam still holds at this joint and the one below with x in place of cur
    private bool BcOk(Checks ck, Frame f, ColSec cur, ColSec x, ColSec upper, Frame lo, ColSec lower,
        List<double[]> rowsLo, Func<ColSec, bool, double> mn, double mg)
    {
        // The B/C limit is lowered by twice the margin, or 1.5 times when OPT_EXP_SHRINK is on.
        double lim = S.T(S.BcLimit - (ExpShrink ? 1.5 : 2.0) * mg);
        double[] bc;
        // Top joint: the ratio scales with the column moment sum. Example: bc 1.0 with a sum of
        // 500 now and 450 with x gives 1.11, which fails a limit near 1.
        if (ck.Bc.TryGetValue(f, out bc) && !ck.BcExempt.ContainsKey(f))
        {
            for (int a = 0; a < 2; a++)
            {
                if (bc[a] <= 0) continue;
                bool major = a == 0;
                double mUp = upper != null ? mn(upper, major) : 0;
                // The column above keeps its moment; only this column's part of the sum changes.
                double now = mn(cur, major) + mUp;
                double after = mn(x, major) + mUp;
                if (after <= 0 || bc[a] * now / after > lim) return false;
            }
        }
        // Bottom joint: the lower column's moment, at its own axial extremes, plus this column's
        // moment.
        if (lo != null && rowsLo != null && rowsLo.Count > 0 && ck.Bc.TryGetValue(lo, out bc) && !ck.BcExempt.ContainsKey(lo))
        {
            double pmin = rowsLo.Min(r => r[0]);
            double pmax = rowsLo.Max(r => r[0]);
            for (int a = 0; a < 2; a++)
            {
                if (bc[a] <= 0) continue;
                bool major = a == 0;
                // The lower column's moment uses its own axial range, not this column's rows.
                double mLo = Math.Min(Capacity.MnAxis(lower, pmin, major), Capacity.MnAxis(lower, pmax, major));
                double now = mLo + mn(cur, major);
                double after = mLo + mn(x, major);
                if (after <= 0 || bc[a] * now / after > lim) return false;
            }
        }
        return true;
    }

    /// x with ties enough for the column shear, null when the section itself is too small
    private ColSec TiesFor(Checks ck, Frame f, ColSec x, double mg)
    {
        double[] req;
        // A column with no recorded shear requirement keeps its section unchanged.
        if (!ck.ColShearReq.TryGetValue(f, out req)) return x;
        bool err;
        // A column whose shear check reported an error gets no shrink option.
        if (ck.ColShearErr.TryGetValue(f, out err) && err) return null;
        double sqrtFc = Math.Sqrt(x.Fc);
        double fyt = x.TieFy;
        // The required Av/s times tie yield must stay below (1 − mg)·0.66·√f'c times the width,
        // per direction; otherwise no ties can help and the section is rejected.
        if (req[0] * fyt > (1 - mg) * 0.66 * sqrtFc * x.B || req[1] * fyt > (1 - mg) * 0.66 * sqrtFc * x.H) return null;
        // Current ties that cover the requirement with margin keep the section as it is.
        if (req[0] <= Checks.TieAvs(x, true) * S.T(1 - mg) && req[1] <= Checks.TieAvs(x, false) * S.T(1 - mg)) return x;
        // Otherwise the lightest ties are picked for the requirement inflated by the margin.
        return PickTies(x, req[0] / S.T(1 - mg), req[1] / S.T(1 - mg));
    }

    /// <summary>
    /// Reinforcement ratio of a beam as the larger of top and bottom steel over b·d.
    /// </summary>
    private double BeamRhoOf(BeamSec cand, double at, double ab, double dT, double dB)
    {
        // With PackBeamD on, the effective depths come from PackBeamD.Single for the actual bar
        // packing instead of from the covers.
        if (PackBeamD.On)
            PackBeamD.Single(cand.B, cand.H, at, ab, S.BeamPackCover, S.BeamPackTie, out dT, out dB);
        // The result is ρ itself, not yet divided by BeamRhoMax; callers divide.
        return Math.Max(at / (cand.B * dT), ab / (cand.B * dB));
    }

    /// cand still carries the beam's moments and shear with the given margin
    private bool StrengthOk(Checks ck, Frame f, BeamSec cur, BeamSec cand, double margin = 0)
    {
        double[] mom;
        // A beam without moment results cannot be verified, so it fails.
        if (!ck.BeamMoments.TryGetValue(f, out mom)) return false;
        double dT = cand.H - cand.CoverTop;
        double dB = cand.H - cand.CoverBot;
        double aT = Capacity.BeamAs(mom[0], cand.B, dT, cand.Fc, cand.Fy);
        double aB = Capacity.BeamAs(mom[1], cand.B, dB, cand.Fc, cand.Fy);
        if (double.IsNaN(aT) || double.IsNaN(aB)) return false;
        double[] ax;
        // Axial steel from the checks is added on top of the flexural steel.
        if (ck.BeamAxAs.TryGetValue(f, out ax)) { aT += ax[0]; aB += ax[1]; }
        // ρ/ρmax must stay within S.T(BeamRhoTarget − margin).
        if (BeamRhoOf(cand, aT, aB, dT, dB) / S.BeamRhoMax > S.T(S.BeamRhoTarget - margin)) return false;
        double[] forces;
        // With no shear forces recorded the beam passes on flexure alone; otherwise V+T must stay
        // within S.T(0.95 − margin).
        if (!ck.BeamShearForces.TryGetValue(f, out forces)) return true;
        return Checks.VtRatio(cand.B, cand.H, Math.Min(dT, dB), cand.Fc, forces, S.FrameType) <= S.T(0.95 - margin);
    }

    /// drift added by the extra seismic weight of a larger section
    private double WeightLoss(Tuple<double[], Dictionary<Frame, double[]>> con, double dAg, Frame f)
    {
        // The penalty is 0 when no seismic weight is set, when OPT_DRIFT_WEIGHT is not 1, or when
        // the area does not grow.
        if (SeismicWeight <= 0 || DriftWeightOff || dAg <= 0) return 0;
        // Added mass ∝ dAg·1e-6·length·2.5, relative to SeismicWeight, times the current ratio.
        // Example: ratio 1.2, dAg 50000, length 4 gives 0.6/SeismicWeight.
        return con.Item1[1] * dAg * 1e-6 * f.Length * 2.5 / SeismicWeight;
    }

    /// greedy drift growth: each step takes the move with the most covered need per cost
    private int Grow(List<Tuple<double[], Dictionary<Frame, double[]>>> cons)
    {
        var curB = D.Beam.ToDictionary(k => k.Key, k => k.Value);
        var curC = D.Col.ToDictionary(k => k.Key, k => k.Value);
        // Need per constraint starts as its excess over target; each applied move subtracts its
        // predicted gain.
        double[] need = cons.Select(c => c.Item1[0]).ToArray();
        // With damping below 1, constraints already over 1.15 times the target aim for only that
        // fraction of their excess.
        if (DriftDamp < 1)
            for (int n = 0; n < need.Length; n++)
                if (cons[n].Item1[1] > 1.15 * S.T(S.DriftTarget)) need[n] *= DriftDamp;
        int grown = 0, outside = 0;
        _growId++;
        // The keys are copied, since later Sensitivities calls would change _consKeys.
        var keys = _consKeys.ToList();
        // Beam cost is inflated by 1 + 0.006·SteelCostRatio.
        double beamFactor = 1 + 0.006 * S.SteelCostRatio;
        var groups = ExpBeamLine && BeamGroups != null ? BeamGroups() : null;
        var grouped = groups != null ? new HashSet<Frame>(groups.SelectMany(g => g)) : new HashSet<Frame>();
        // Coverage sums the covered fraction of each open need, each capped at 1. Example: needs
        // 0.1 and 0.2 with gains 0.05 and 0.3 give 0.5 + 1 = 1.5.
        Func<double[], double> cover = g =>
        {
            double y = 0;
            for (int i = 0; i < cons.Count; i++)
                if (need[i] > 0) y += Math.Min(g[i], need[i]) / need[i];
            return y;
        };
        // Greedy: up to 2000 moves while any need stays positive; each move is the best covered
        // need per cost.
        for (int it = 0; it < 2000 && need.Any(x => x > 0); it++)
        {
            Frame bestF = null;
            object bestS = null;
            double bestScore = 0;
            double[] bestGain = null;
            DriftOption bestOpt = null;
            List<Frame> bestGroup = null;
            // Outside options are used only when each constraint has its key, since their gains
            // are indexed by key order.
            if (DriftOptions != null && keys.Count == cons.Count)
            {
                foreach (var o in DriftOptions(_growId, keys))
                {
                    double score = cover(o.Gain) / Math.Max(1e-6, o.Cost);
                    if (score > bestScore) { bestScore = score; bestOpt = o; bestGain = o.Gain; bestGroup = null; }
                }
            }
            if (groups != null)
                foreach (var grp in groups)
                {
                    if (grp.Count == 0) continue;
                    BeamSec nx = NextBeam(curB[grp[0]], grp[0]);
                    // Beam lines move as one when OPT_EXP_BEAMLINE is not 0; a line is skipped if
                    // the next section deepens any beam past the span rule.
                    if (nx == null || grp.Any(m => !SpanOk(m, nx) && nx.H > curB[m].H)) continue;
                    var gain = new double[cons.Count];
                    double cost = 0;
                    foreach (var m in grp)
                    {
                        BeamSec s = curB[m];
                        // Beams already at least the new area add neither cost nor gain.
                        if (nx.Ag <= s.Ag + 1) continue;
                        double[] p0 = BeamProps(_inputBeam[m], s), p1 = BeamProps(_inputBeam[m], nx);
                        for (int i = 0; i < cons.Count; i++)
                            gain[i] += Gain(cons[i].Item2, m, p0, p1) - WeightLoss(cons[i], nx.Ag - s.Ag, m);
                        // Line cost sums each beam's added area times length and the beam factor.
                        cost += (nx.Ag - s.Ag) * 1e-6 * m.Length * beamFactor;
                    }
                    if (cost <= 1e-9) continue;
                    double score = cover(gain) / Math.Max(1e-6, cost);
                    if (score > bestScore)
                    {
                        bestScore = score; bestF = grp[0]; bestS = nx; bestGain = gain; bestOpt = null; bestGroup = grp;
                    }
                }
            // Single members: each beam and column with a share in any constraint, except grouped
            // beams.
            foreach (var f in cons.SelectMany(c => c.Item2.Keys).Distinct())
            {
                if (grouped.Contains(f)) continue;
                double[] gain;
                object pick;
                double cost;
                if (curB.ContainsKey(f))
                {
                    BeamSec s = curB[f];
                    BeamSec nx = NextBeam(s, f);
                    if (nx == null) continue;
                    double[] p0 = BeamProps(_inputBeam[f], s), p1 = BeamProps(_inputBeam[f], nx);
                    gain = new double[cons.Count];
                    for (int i = 0; i < cons.Count; i++)
                        gain[i] = Gain(cons[i].Item2, f, p0, p1) - WeightLoss(cons[i], nx.Ag - s.Ag, f);
                    pick = nx;
                    cost = (nx.Ag - s.Ag) * 1e-6 * f.Length * beamFactor;
                }
                else
                {
                    ColSec s = curC[f];
                    // Columns try the next larger area, plus one-side steps when OPT_DRIFT_DIR=1
                    // or the cascade option is on; the best of these by score is taken.
                    var ups = new List<ColSec> { NextCol(s) };
                    // One-side growth lets a column stiffen only in the direction the drift needs.
                    if (DriftDir || ExpCascade)
                    {
                        ups.Add(NextColSide(s, f, true));
                        ups.Add(NextColSide(s, f, false));
                    }
                    double[] p0 = ColProps(_inputCol[f], s);
                    double upScore = 0;
                    ColSec upPick = null;
                    double[] upGain = null;
                    double upCost = 0;
                    foreach (var up in ups.Where(x => x != null).Distinct())
                    {
                        double[] p1 = ColProps(_inputCol[f], up);
                        var gu = new double[cons.Count];
                        for (int i = 0; i < cons.Count; i++)
                            gu[i] = Gain(cons[i].Item2, f, p0, p1) - WeightLoss(cons[i], up.Ag - s.Ag, f);
                        double cu;
                        // With cascade, the cost includes the forced lower upsizes and their
                        // stiffness adds to the gain, following the same chain walk as
                        // CascadeCostDelta.
                        if (ExpCascade)
                        {
                            cu = CascadeCostDelta(f, up, curC) * 1e-6;
                            ColSec prevUp = up;
                            Frame at = f;
                            while (true)
                            {
                                Frame lo;
                                if (!D.Lower.TryGetValue(at, out lo)) break;
                                ColSec loCur = curC[lo];
                                if (Capacity.Supports(loCur, prevUp)) break;
                                ColSec sup = ColCandidates(loCur).FirstOrDefault(x => Capacity.Supports(x, prevUp));
                                if (sup == null) break;
                                double[] q0 = ColProps(_inputCol[lo], loCur), q1 = ColProps(_inputCol[lo], sup);
                                for (int i = 0; i < cons.Count; i++)
                                    gu[i] += Gain(cons[i].Item2, lo, q0, q1) - WeightLoss(cons[i], sup.Ag - loCur.Ag, lo);
                                prevUp = sup;
                                at = lo;
                            }
                        }
                        else
                            cu = (Cost(up) - Cost(s)) * 1e-6 * f.Length * 1.2;
                        // Score is coverage per cost, with the cost floored at 1e-6.
                        double su = cover(gu) / Math.Max(1e-6, cu);
                        if (upPick == null || su > upScore) { upScore = su; upPick = up; upGain = gu; upCost = cu; }
                    }
                    if (upPick == null) continue;
                    gain = upGain;
                    pick = upPick;
                    cost = upCost;
                }
                double score = cover(gain) / Math.Max(1e-6, cost);
                if (score > bestScore)
                {
                    bestScore = score; bestF = f; bestS = pick; bestGain = gain; bestOpt = null; bestGroup = null;
                }
            }
            // An outside option is applied through DriftPick; no frame shares change, so the next
            // iteration scores on the remaining need.
            if (bestOpt != null)
            {
                for (int i = 0; i < cons.Count; i++) need[i] -= bestOpt.Gain[i];
                DriftPick(bestOpt);
                outside++;
                continue;
            }
            // No move scores above 0, so growth stops even though need remains.
            if (bestF == null) break;
            if (bestGroup != null)
            {
                var nb = (BeamSec)bestS;
                foreach (var m in bestGroup)
                {
                    // Only beams that really grow take the new section and have their shares
                    // rescaled.
                    if (nb.Ag <= curB[m].Ag + 1) continue;
                    curB[m] = nb;
                    ApplyShares(cons, m, curB, curC);
                }
                for (int i = 0; i < cons.Count; i++) need[i] -= bestGain[i];
                grown++;
            }
            else
            {
                if (bestS is BeamSec) curB[bestF] = (BeamSec)bestS;
                else
                {
                    curC[bestF] = (ColSec)bestS;
                    // The forced lower upsizes are applied here so the next iteration sees them
                    // and their shares rescale.
                    if (ExpCascade)
                    {
                        ColSec prevUp = (ColSec)bestS;
                        Frame at = bestF;
                        while (true)
                        {
                            Frame lo;
                            if (!D.Lower.TryGetValue(at, out lo)) break;
                            ColSec loCur = curC[lo];
                            if (Capacity.Supports(loCur, prevUp)) break;
                            ColSec sup = ColCandidates(loCur).FirstOrDefault(x => Capacity.Supports(x, prevUp));
                            if (sup == null) break;
                            curC[lo] = sup;
                            ApplyShares(cons, lo, curB, curC);
                            prevUp = sup;
                            at = lo;
                        }
                    }
                }
                for (int i = 0; i < cons.Count; i++) need[i] -= bestGain[i];
                grown++;
                // The chosen member's shares are rescaled after its own change, so later gains are
                // measured from its new size.
                ApplyShares(cons, bestF, curB, curC);
            }
        }
        int changed = 0;
        foreach (var kv in curB)
        {
            if (kv.Value.Name == D.Beam[kv.Key].Name) continue;
            Change(kv.Key, D.Beam[kv.Key].Name, kv.Value.Name, "drift");
            D.Beam[kv.Key] = kv.Value;
            changed++;
        }
        foreach (var kv in curC)
        {
            if (kv.Value.Name == D.Col[kv.Key].Name) continue;
            Change(kv.Key, D.Col[kv.Key].Name, kv.Value.Name, "drift");
            D.Col[kv.Key] = kv.Value;
            changed++;
        }
        // The predicted worst ratio after growth is each ratio minus the need it covered.
        Say("   drift: " + cons.Count + " story/direction constraints, " + grown + " growth steps"
            + (outside > 0 ? " + " + outside + " outside (walls)" : "") + ", predicted worst after "
            + cons.Select((c, j) => c.Item1[1] - (c.Item1[0] - need[j])).Max().ToString("0.000", C));
        // Outside moves count as changes, so Run keeps looping even when only walls changed.
        return changed + outside;
    }

    /// <summary>
    /// Shares are multiplied by old/new properties per block: if a member's major inertia doubles,
    /// its major-bending share halves.
    /// </summary>
    private void ApplyShares(List<Tuple<double[], Dictionary<Frame, double[]>>> cons, Frame f,
        Dictionary<Frame, BeamSec> curB, Dictionary<Frame, ColSec> curC)
    {
        // "now" is the member's property in the working maps; "was" is the property at the last
        // rescale, or the analysed section in D when there has been none.
        double[] now = curB.ContainsKey(f) ? BeamProps(_inputBeam[f], curB[f]) : ColProps(_inputCol[f], curC[f]);
        double[] was; if (!_propsAtShare.TryGetValue(f, out was))
            was = curB.ContainsKey(f) ? BeamProps(_inputBeam[f], D.Beam[f]) : ColProps(_inputCol[f], D.Col[f]);
        foreach (var con in cons)
        {
            double[] w;
            if (!con.Item2.TryGetValue(f, out w)) continue;
            // A member without a share in some constraint is left alone for that constraint.
            for (int i = 0; i < 4; i++) w[i] *= was[i] / now[i];
        }
        // Recorded so the next rescale starts from these properties, not from the analysed section
        // again.
        _propsAtShare[f] = now;
    }
    /// <summary>
    /// Predicted drift reduction: share × (1 − old/new property) per block. Example: share 0.1 and
    /// inertia ×1.3 gives 0.1·(1 − 1/1.3) ≈ 0.023.
    /// </summary>
    private static double Gain(Dictionary<Frame, double[]> shares, Frame f, double[] p0, double[] p1)
    {
        double[] w; if (!shares.TryGetValue(f, out w)) return 0;
        double g = 0;
        // A member with no share gains nothing.
        for (int i = 0; i < 4; i++) g += w[i] * (1 - p0[i] / p1[i]);
        return g;
    }

    /// section properties per block: area, torsion constant, major and minor moments of inertia
    private static double[] BeamProps(BeamSec input, BeamSec s) { return Props(s.B, s.H); }
    /// <summary>
    /// Both helpers return Props of the given section's width and depth only.
    /// </summary>
    private static double[] ColProps(ColSec input, ColSec s) { return Props(s.B, s.H); }
    /// <summary>
    /// Order matches Block: area, torsion constant, b·h³ and h·b³.
    /// </summary>
    private static double[] Props(double b, double h)
    {
        double mx = Math.Max(b, h), mn = Math.Min(b, h);
        // The torsion term is the rectangle approximation mx·mn³·(1/3 − 0.21·mn/mx). Example:
        // 300×600 gives 600·2.7e7·0.228 ≈ 3.70e9, with b·h³ = 6.48e10 and h·b³ = 1.62e10.
        return new[] { b * h, mx * mn * mn * mn * (1.0 / 3 - 0.21 * mn / mx), b * h * h * h, h * b * b * b };
    }
    /// <summary>
    /// Maps a local element DOF (12 per element, 6 per node) to a property block: 0 to area, 3 to
    /// torsion, 1 and 5 to block 2, 2 and 4 to block 3.
    /// </summary>
    private static int Block(int i) { int v = i % 6; return v == 0 ? 0 : v == 3 ? 1 : (v == 1 || v == 5) ? 2 : 3; }

    /// beams over the reinforcement limit: the first larger section that carries the scaled moments
    private int BeamStep(Checks ck)
    {
        // For each beam over the ρ limit, candidates come in BeamNext order, and the first whose ρ
        // passes at its own scaled moments is taken.
        int changed = 0;
        foreach (var kv in ck.BeamRho.Where(k => k.Value > ck.BeamPass + 1e-9).ToList())
        {
            Frame f = kv.Key;
            BeamSec cur = D.Beam[f];
            double[] mom = ck.BeamMoments[f];
            BeamSec pick = null;
            foreach (var c in BeamNext(cur, f))
            {
                // Moments grow with stiffness as (b·h³ ratio)^0.3. Example: 300×500 to 300×600
                // gives 1.728^0.3 ≈ 1.18.
                double grow = Math.Pow(c.B * Math.Pow(c.H, 3) / (cur.B * Math.Pow(cur.H, 3)), 0.3);
                double dT = c.H - c.CoverTop;
                double dB = c.H - c.CoverBot;
                double aT = Capacity.BeamAs(mom[0] * grow, c.B, dT, c.Fc, c.Fy);
                double aB = Capacity.BeamAs(mom[1] * grow, c.B, dB, c.Fc, c.Fy);
                if (double.IsNaN(aT) || double.IsNaN(aB)) continue;
                double[] ax;
                if (ck.BeamAxAs.TryGetValue(f, out ax)) { aT += ax[0]; aB += ax[1]; }
                // Pass means ρ/ρmax within S.T(BeamRhoTarget), with axial steel included.
                if (BeamRhoOf(c, aT, aB, dT, dB) / S.BeamRhoMax <= S.T(S.BeamRhoTarget)) { pick = c; break; }
            }
            // If no candidate passes, the largest one is taken, so the beam still moves toward
            // passing.
            if (pick == null) pick = BeamNext(cur, f).LastOrDefault();
            if (pick == null) continue;
            Change(f, cur.Name, pick.Name, "beam ρ " + kv.Value.ToString("0.00", C));
            D.Beam[f] = pick;
            changed++;
        }
        return changed;
    }

    /// beams failing deflection: deepen to the minimum depth
    private int DeflectionStep(Checks ck)
    {
        // A beam failing deflection is deepened straight to its minimum depth, rounded up to the
        // depth step.
        int changed = 0;
        foreach (var kv in ck.BeamDefl.Where(k => k.Value > 1.0 + 1e-9).ToList())
        {
            Frame f = kv.Key;
            BeamSec cur = D.Beam[f];
            // A beam already at its minimum depth is left unchanged.
            if (cur.H >= ck.BeamMinH[f] - 1) continue;
            // At least one step deeper. Example: BeamMinH 612 with a 50 step gives 650.
            double h = Math.Max(Math.Ceiling(ck.BeamMinH[f] / S.BeamDepthStep - 1e-9) * S.BeamDepthStep, cur.H + S.BeamDepthStep);
            // Special frames widen as needed to keep width ≥ 0.3·h, rounded up to 50.
            double b = S.FrameType == "special" ? Math.Max(cur.B, Math.Ceiling(0.3 * h / 50 - 1e-9) * 50) : cur.B;
            BeamSec nb = Beam(cur, b, h);
            Change(f, cur.Name, nb.Name, "deflection h_min " + ck.BeamMinH[f].ToString("0", C));
            D.Beam[f] = nb;
            changed++;
        }
        return changed;
    }

    /// columns over PMM: the cheapest candidate (cascade-aware) that passes the stiffness-scaled demand
    private int PmmStep(Checks ck)
    {
        int changed = 0;
        // Columns run from the top down, so an enlarged upper column is in D.Col before the
        // support check of the one below.
        foreach (var kv in ck.Pmm.Where(k => k.Value > ck.PmmPass + 1e-9).OrderByDescending(k => k.Key.J.Z).ToList())
        {
            Frame f = kv.Key;
            ColSec cur = D.Col[f];
            // The 12 most critical rows by Bresler's ratio represent the demand.
            var rows = ck.PmmRows[f].OrderByDescending(r => Capacity.Bresler(cur, cur.As, new[] { r })).Take(12).ToList();
            ColSec upper = null;
            Frame up;
            if (D.Upper.TryGetValue(f, out up)) upper = D.Col[up];
            ColSec pick = null;
            double bestDelta = double.MaxValue;
            // A size is hopeless when its strongest layout fails at more than 1.1 with scaled
            // demand; all its other layouts are then skipped.
            var hopeless = new HashSet<string>();
            // The strongest layout per size is the one with the most steel.
            var strongest = ColCandidates(cur, f).GroupBy(x => x.B + "x" + x.H)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(x => x.As).First());
            foreach (var c in ColCandidates(cur, f))
            {
                if (c.Name == cur.Name || !Capacity.Supports(c, upper)) continue;
                // With cascade costing, candidates are cheapest first, so once the own cost change
                // reaches the best cascade delta no later candidate can win.
                if (ExpCascade && pick != null && (Cost(c) - Cost(cur)) * f.Length >= bestDelta - 1e-6) break;
                string dim = c.B + "x" + c.H;
                if (hopeless.Contains(dim)) continue;
                ColSec u = strongest[dim];
                // Demand moments scale with the stiffness ratio to the power 0.3, never below 1,
                // separately for each axis.
                double u3 = Math.Pow(Math.Max(1, u.B * Math.Pow(u.H, 3) / (cur.B * Math.Pow(cur.H, 3))), 0.3);
                double u2 = Math.Pow(Math.Max(1, u.H * Math.Pow(u.B, 3) / (cur.H * Math.Pow(cur.B, 3))), 0.3);
                if (Capacity.Bresler(u, u.As, rows.Select(r => new[] { r[0], r[1] * u3, r[2] * u2 })) > 1.1)
                {
                    hopeless.Add(dim);
                    continue;
                }
                double g3 = Math.Pow(Math.Max(1, c.B * Math.Pow(c.H, 3) / (cur.B * Math.Pow(cur.H, 3))), 0.3);
                double g2 = Math.Pow(Math.Max(1, c.H * Math.Pow(c.B, 3) / (cur.H * Math.Pow(cur.B, 3))), 0.3);
                var scaled = rows.Select(r => new[] { r[0], r[1] * g3, r[2] * g2 }).ToList();
                // Both Bresler and the capacity ratio must pass S.T(PmmTarget); the negated
                // comparison also rejects a NaN ratio.
                if (Capacity.Bresler(c, c.As, scaled) > S.T(S.PmmTarget) || !(Capacity.Ratio(c, c.As, scaled) <= S.T(S.PmmTarget))) continue;
                if (!ExpCascade) { pick = c; break; }
                // With cascade on, the pick is the passing candidate with the least cost including
                // forced lower upsizes.
                double delta = CascadeCostDelta(f, c, null);
                if (delta < bestDelta - 1e-6) { bestDelta = delta; pick = c; }
            }
            if (pick == null)
                Say("   ⚠ PMM: no section passes for " + f.Label + "/" + f.Story);
            else
            {
                Change(f, cur.Name, pick.Name, "PMM " + kv.Value.ToString("0.00", C));
                D.Col[f] = pick;
                changed++;
            }
        }
        return changed;
    }

    /// strong column–weak beam: weaker beams first (OPT_SCWB_BEAM=1), else a stronger column,
    /// else the column above and this one together
    private int ScwbStep(Checks ck)
    {
        // Columns are handled from the top down. _scwbCons is reset so each ScwbStep computes
        // fresh drift shares on the first WeakerBeams call.
        int changed = 0;
        // The sensitivities are rebuilt lazily on the first WeakerBeams call in this step.
        _scwbCons = null;
        _scwbSlack = null;
        foreach (var kv in ck.Bc.Where(k => k.Value.Max() > ck.BcPass + 1e-9 && !ck.BcExempt.ContainsKey(k.Key))
            .OrderByDescending(k => k.Key.J.Z).ToList())
        {
            Frame f = kv.Key;
            ColSec cur = D.Col[f];
            Frame up;
            D.Upper.TryGetValue(f, out up);
            double[] bc = (double[])kv.Value.Clone();
            // Axes fixed by weaker beams count as changes and drop out of the ratio used to grow
            // the column.
            if (ScwbBeam)
            {
                for (int a = 0; a < 2; a++)
                    if (bc[a] > ck.BcPass + 1e-9 && WeakerBeams(ck, f, a, bc[a])) { bc[a] = 0; changed++; }
                if (bc.Max() <= ck.BcPass + 1e-9) continue;
            }
            // Grow factor for the column moment sum. Example: bc 1.3 over a divisor of 1.14 gives
            // ≈ 1.14, so with mn(cur) 300 and mUp 280 the total becomes ≈ 661 and this column
            // needs mn ≥ 381.
            double grow = bc.Max() / S.T(S.BcLimit * 0.95);
            // The column is sized for whichever axis has the larger ratio.
            bool major = bc[0] >= bc[1];
            var rows = ck.PmmRows[f];
            double pmin = rows.Min(r => r[0]);
            double pmax = rows.Max(r => r[0]);
            // Nominal moment is the lower of the values at the least and the greatest axial load
            // in the rows.
            Func<ColSec, double> mn = s => Math.Min(Capacity.MnAxis(s, pmin, major), Capacity.MnAxis(s, pmax, major));
            double mUp = up != null ? mn(D.Col[up]) : 0;
            double total = (mn(cur) + mUp) * grow;
            ColSec upper = up != null ? D.Col[up] : null;
            // Aspect cap for the first pass: up to ScwbAspect or the current aspect, whichever is
            // larger, with 0.01 tolerance.
            Func<ColSec, ColSec, bool> slim = (c, c0) => ScwbAspect <= 0
                || Math.Max(c.B, c.H) / Math.Min(c.B, c.H) <= Math.Max(ScwbAspect, Math.Max(c0.B, c0.H) / Math.Min(c0.B, c0.H)) + 0.01;
            ColSec pick = null;
            ColSec upPick = null;
            // With ScwbAspect > 0 a capped pass runs first and an uncapped pass after it;
            // otherwise only the uncapped pass runs.
            bool[] passes = ScwbAspect > 0 ? new[] { true, false } : new bool[1];
            foreach (bool capped in passes)
            {
                // With cascade, the pick is the supporting candidate with enough moment and the
                // least cascade cost.
                if (ExpCascade)
                {
                    double bestDelta = double.MaxValue;
                    foreach (var c in ColCandidates(cur, f))
                    {
                        if (c.Name == cur.Name || capped && !slim(c, cur)) continue;
                        if (!Capacity.Supports(c, upper) || mn(c) < total - mUp) continue;
                        if (pick != null && (Cost(c) - Cost(cur)) * f.Length >= bestDelta - 1e-6) break;
                        double delta = CascadeCostDelta(f, c, null);
                        if (delta < bestDelta - 1e-6) { bestDelta = delta; pick = c; }
                    }
                }
                else
                    pick = ColCandidates(cur, f).FirstOrDefault(c => c.Name != cur.Name && (!capped || slim(c, cur))
                        && Capacity.Supports(c, upper) && mn(c) >= total - mUp);
                // If this column alone cannot reach the total, the column above is raised to half
                // the total and this one covers the rest, while still supporting the new column
                // above.
                if (pick == null && up != null)
                {
                    // The column above is not checked against the column over it here; Cascade
                    // only works downward.
                    upPick = ColCandidates(D.Col[up], up).FirstOrDefault(c => (!capped || slim(c, D.Col[up])) && mn(c) >= total / 2);
                    if (upPick != null)
                        pick = ColCandidates(cur, f).FirstOrDefault(c => (!capped || slim(c, cur))
                            && Capacity.Supports(c, upPick) && mn(c) >= total - mn(upPick));
                    if (pick == null) upPick = null;
                }
                if (pick != null) break;
            }
            // The upper column change is applied only together with a pick for this column.
            if (upPick != null)
            {
                Change(up, D.Col[up].Name, upPick.Name, "B/C (above) " + kv.Value.Max().ToString("0.00", C));
                D.Col[up] = upPick;
                changed++;
            }
            if (pick == null)
                Say("   ⚠ B/C: no section passes for " + f.Label + "/" + f.Story);
            else
            {
                Change(f, cur.Name, pick.Name, "B/C " + kv.Value.Max().ToString("0.00", C));
                D.Col[f] = pick;
                changed++;
            }
        }
        return changed;
    }

    /// fix a strong column–weak beam failure by shrinking the framing beams within the drift slack
    private bool WeakerBeams(Checks ck, Frame f, int ax, double ratio)
    {
        // The column's local axes decide which beams act about the failing axis: e2 for axis 0, e3
        // otherwise.
        double[] e1 = new double[3], e2 = new double[3], e3 = new double[3];
        FrameElement.LocalAxes(f, e1, e2, e3);
        // Only beams framing into the column's top joint (f.J) count.
        double[] axis = ax == 0 ? e2 : e3;
        double lim = S.T(S.BcLimit * 0.95);
        double mg = S.ShrinkMargin;
        // (beam, framing at its I end, sign, |cos| to the axis)
        var list = new List<Tuple<Frame, bool, double, double>>();
        foreach (var q in D.Beam.Keys)
        {
            // Beams not meeting at the top joint are ignored.
            if (!ReferenceEquals(q.I, f.J) && !ReferenceEquals(q.J, f.J)) continue;
            double dx = q.J.X - q.I.X;
            double dy = q.J.Y - q.I.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-6) continue;
            // The cosine between the beam's plan direction and the axis weights its moment; beams
            // closer to perpendicular than BcMinCos are ignored.
            double cos = (dx * axis[0] + dy * axis[1]) / len;
            if (Math.Abs(cos) < Checks.BcMinCos) continue;
            // The sign records which face of the joint the beam's top steel resists in a given
            // sway direction.
            bool atI = ReferenceEquals(q.I, f.J);
            list.Add(Tuple.Create(q, atI, (atI ? 1.0 : -1.0) * Math.Sign(cos), Math.Abs(cos)));
        }
        // Any framing beam without steel areas in the checks stops the attempt.
        if (list.Count == 0 || list.Any(t => !ck.BeamAs.ContainsKey(t.Item1))) return false;
        // Face moment capacity from the analysed steel at this end. A changed section keeps
        // capacity roughly the same by scaling steel by d0/d1; steel at the minimum is recomputed
        // from the moment demand and floored at the new minimum.
        Func<Frame, BeamSec, bool, double> faceMn = (bm, s, top) =>
        {
            BeamSec was = _evalBeam.ContainsKey(bm) ? _evalBeam[bm] : D.Beam[bm];
            double[] areas = ck.BeamAs[bm];
            bool atI = ReferenceEquals(bm.I, f.J);
            double face = top ? (atI ? areas[0] : areas[1]) : (atI ? areas[2] : areas[3]);
            double d0 = was.H - (top ? was.CoverTop : was.CoverBot);
            double d1 = s.H - (top ? s.CoverTop : s.CoverBot);
            double steel = face;
            // Unchanged sections keep the analysed steel as it is.
            if (s.Name != was.Name)
            {
                double rhoMin = Math.Max(0.25 * Math.Sqrt(s.Fc) / s.Fy, 1.4 / s.Fy);
                double minWas = rhoMin * was.B * d0;
                double minNew = rhoMin * s.B * d1;
                double[] mom;
                ck.BeamMoments.TryGetValue(bm, out mom);
                // Steel at the minimum is not driven by moment, so the requirement comes from the
                // moments on the old section; NaN falls back to the analysed steel.
                if (face <= minWas * 1.01)
                {
                    double req = mom != null ? Capacity.BeamAs(top ? mom[0] : mom[1], was.B, d0, was.Fc, was.Fy) : face;
                    if (double.IsNaN(req)) req = face;
                    steel = Math.Max(minNew, Math.Min(face, req) * d0 / d1);
                }
                else steel = face * d0 / d1;
            }
            return Capacity.BeamMn(steel, s.B, d1, s.Fc, s.Fy);
        };
        // Joint beam capacity is the larger of the two sway-direction sums, each adding top steel
        // on one side and bottom steel on the other with cosine weights.
        Func<Dictionary<Frame, BeamSec>, double> sumMn = secs =>
        {
            double pos = 0, neg = 0;
            foreach (var t in list)
            {
                BeamSec s = secs.ContainsKey(t.Item1) ? secs[t.Item1] : D.Beam[t.Item1];
                double mTop = t.Item4 * faceMn(t.Item1, s, true);
                double mBot = t.Item4 * faceMn(t.Item1, s, false);
                if (t.Item3 > 0) { pos += mTop; neg += mBot; }
                else { pos += mBot; neg += mTop; }
            }
            return Math.Max(pos, neg);
        };
        // m0 is the current capacity sum; a zero sum cannot be scaled, so the attempt stops.
        double m0 = sumMn(new Dictionary<Frame, BeamSec>());
        if (m0 <= 0) return false;
        // Drift slack is shared by every joint processed in this ScwbStep and uses the shrink
        // margin.
        if (_scwbCons == null)
        {
            _propsAtShare.Clear();
            _scwbCons = Sensitivities(ck, ck.Drift.Where(k => k.Value > 0.3));
            _scwbSlack = _scwbCons.Select(c => S.T(S.DriftTarget - mg) - c.Item1[1]).ToArray();
        }
        // Working copy, so a failed attempt leaves the shared slack untouched.
        double[] slack = (double[])_scwbSlack.Clone();
        var picks = new Dictionary<Frame, BeamSec>();
        var steps = new Dictionary<Frame, int>();
        double mNow = m0;
        // Up to 8 greedy steps until ratio·mNow/m0 ≤ lim. Example: ratio 1.2, lim 1.1 and m0 500
        // need mNow ≤ 458.
        for (int it = 0; it < 8 && ratio * mNow / m0 > lim; it++)
        {
            Frame bestF = null;
            BeamSec bestS = null;
            double bestM = mNow;
            double[] bestInc = null;
            foreach (var t in list)
            {
                Frame bf = t.Item1;
                int done;
                if (steps.TryGetValue(bf, out done) && done >= 2) continue;
                // Beams already changed since the last analysis are not touched, since their
                // analysed steel no longer matches.
                if (_evalBeam.ContainsKey(bf) && _evalBeam[bf].Name != D.Beam[bf].Name) continue;
                BeamSec cur = picks.ContainsKey(bf) ? picks[bf] : D.Beam[bf];
                BeamSec prev = BeamPrev(bf, cur);
                // Each beam may go at most two steps down, keeping strength with the margin.
                if (prev == null || !StrengthOk(ck, bf, D.Beam[bf], prev, mg)) continue;
                var inc = new double[_scwbCons.Count];
                bool fits = true;
                double[] p0 = Props(cur.B, cur.H), p1 = Props(prev.B, prev.H);
                for (int i = 0; i < _scwbCons.Count && fits; i++)
                {
                    double[] w;
                    if (!_scwbCons[i].Item2.TryGetValue(bf, out w)) continue;
                    for (int j = 0; j < 4; j++) inc[i] += w[j] * (p0[j] / p1[j] - 1);
                    if (inc[i] > Math.Max(0, slack[i]) + 1e-12) fits = false;
                }
                if (!fits) continue;
                var trial = new Dictionary<Frame, BeamSec>(picks);
                trial[bf] = prev;
                double m = sumMn(trial);
                // The step that cuts the moment sum most wins; a cut of 1 or less does not count.
                if (m < bestM - 1) { bestM = m; bestF = bf; bestS = prev; bestInc = inc; }
            }
            if (bestF == null) break;
            picks[bestF] = bestS;
            mNow = bestM;
            int cnt;
            steps[bestF] = steps.TryGetValue(bestF, out cnt) ? cnt + 1 : 1;
            for (int i = 0; i < slack.Length; i++) slack[i] -= bestInc[i];
        }
        // Nothing changes unless the ratio reaches the limit; partial picks are discarded.
        if (picks.Count == 0 || ratio * mNow / m0 > lim) return false;
        // The shared slack and the drift shares are updated only on success.
        _scwbSlack = slack;
        foreach (var kv in picks)
        {
            // Shares are rescaled to the weaker sections so later joints see them.
            double[] p0 = Props(D.Beam[kv.Key].B, D.Beam[kv.Key].H), p1 = Props(kv.Value.B, kv.Value.H);
            foreach (var con in _scwbCons)
            {
                double[] w;
                if (con.Item2.TryGetValue(kv.Key, out w))
                    for (int j = 0; j < 4; j++) w[j] *= p0[j] / p1[j];
            }
            Change(kv.Key, D.Beam[kv.Key].Name, kv.Value.Name, "B/C weaker beam at " + f.Label + "/" + f.Story + " "
                + ratio.ToString("0.00", C) + " → ~" + (ratio * mNow / m0).ToString("0.00", C));
            D.Beam[kv.Key] = kv.Value;
        }
        return true;
    }

    /// beams over shear plus torsion: the first larger section that passes
    private int ShearStep(Checks ck)
    {
        // For each beam over V+T, the first larger section in BeamNext order whose ratio is within
        // S.T(0.95) is taken.
        int changed = 0;
        // Ratios of 9 or more are left alone.
        foreach (var kv in ck.BeamShear.Where(k => k.Value > ck.VtPass + 1e-9 && k.Value < 9).ToList())
        {
            Frame f = kv.Key;
            BeamSec cur = D.Beam[f];
            // Beams with ρ over 1 are left to BeamStep.
            if (ck.BeamRho.ContainsKey(f) && ck.BeamRho[f] > 1) continue;
            // Beams whose J changed in this round, having changed before, are left alone, since
            // their torsion demand will move after re-analysis.
            if (_jChanged.Contains(f) && _jRound.Contains(f)) continue;
            double[] forces = ck.BeamShearForces[f];
            // The effective depth uses the larger cover.
            BeamSec pick = BeamNext(cur, f).FirstOrDefault(c =>
                Checks.VtRatio(c.B, c.H, c.H - Math.Max(c.CoverTop, c.CoverBot), c.Fc, forces, S.FrameType) <= S.T(0.95));
            if (pick == null)
                Say("   ⚠ beam shear/torsion: no section passes for " + f.Label + "/" + f.Story);
            else
            {
                Change(f, cur.Name, pick.Name, "beam V+T " + kv.Value.ToString("0.00", C));
                D.Beam[f] = pick;
                changed++;
            }
        }
        return changed;
    }

    /// joint shear: a column with enough joint area
    private int JointShearStep(Checks ck)
    {
        // Columns from the top down; the new section needs the required area and must support the
        // column above.
        int changed = 0;
        foreach (var kv in ck.Js.Where(k => k.Value.Max() > ck.JsPass + 1e-9).OrderByDescending(k => k.Key.J.Z).ToList())
        {
            Frame f = kv.Key;
            ColSec cur = D.Col[f];
            double js = kv.Value.Max();
            ColSec upper = null;
            Frame up;
            if (D.Upper.TryGetValue(f, out up)) upper = D.Col[up];
            // Joint shear ratio is assumed to fall with column area.
            Func<ColSec, double> area = s => s.B * s.H;
            // Example: 500×500 with ratio 1.1 and a divisor of 0.95 needs about 289,474 mm², so
            // 550×550 at 302,500 qualifies.
            double need = area(cur) * js / S.T(0.95);
            ColSec pick = null;
            if (ExpCascade)
            {
                double bestDelta = double.MaxValue;
                foreach (var c in ColCandidates(cur, f))
                {
                    if (c.Name == cur.Name || !Capacity.Supports(c, upper) || area(c) < need) continue;
                    if (pick != null && (Cost(c) - Cost(cur)) * f.Length >= bestDelta - 1e-6) break;
                    double delta = CascadeCostDelta(f, c, null);
                    if (delta < bestDelta - 1e-6) { bestDelta = delta; pick = c; }
                }
            }
            else
                pick = ColCandidates(cur, f).FirstOrDefault(c => c.Name != cur.Name && Capacity.Supports(c, upper) && area(c) >= need);
            if (pick == null)
                Say("   ⚠ joint shear: no section passes for " + f.Label + "/" + f.Story);
            else
            {
                Change(f, cur.Name, pick.Name, "joint shear " + js.ToString("0.00", C));
                D.Col[f] = pick;
                changed++;
            }
        }
        return changed;
    }

    /// tune the torsion modifier J of each beam into the band around φTcr
    private int TorsionStep(Checks ck)
    {
        // For each beam, the J modifier moves so its torsion sits near TorAim·Tcr: cut when too
        // high, raised back when a cut beam falls too low.
        int changed = 0;
        foreach (var kv in ck.BeamShearForces)
        {
            Frame f = kv.Key;
            BeamSec s = D.Beam[f];
            // Equilibrium beams keep J, since their torsion is statics.
            if (_equilibrium.Contains(f)) continue;
            double t = kv.Value[1];
            double acp = s.B * s.H;
            double pcp = 2 * (s.B + s.H);
            // Tcr from f'c, Acp = b·h and pcp = 2(b+h) of the current section.
            double tcr = 0.2475 * Math.Sqrt(s.Fc) * acp * acp / pcp;
            double j = f.Mod[3];
            // High when torsion is above 1.008·Tcr.
            bool high = t > TorHi * tcr;
            // Low only for beams already cut below their input J and now under 1.002·Tcr.
            bool low = _jChanged.Contains(f) && j < JInput(f) - 1e-4 && t < TorLo * tcr;
            if (!high && !low) continue;
            // J scales by (TorAim·Tcr/T)^(5/3), between 0.01 and the input J. Example: T = 1.5·Tcr
            // and J 1.0 give 0.67^1.667 ≈ 0.51; zero torsion resets J.
            double nj = t <= 0 ? JInput(f) : Math.Max(0.01, Math.Min(JInput(f), j * Math.Pow(TorAim * tcr / t, 5.0 / 3)));
            if (Math.Abs(nj - j) < 1e-4) continue;
            Rows.Add(f.Name + "," + f.Label + "," + f.Story + ",J " + j.ToString("0.000", C) + ",J " + nj.ToString("0.000", C)
                + ",torsion " + (t / tcr).ToString("0.00", C) + "·φTcr");
            // J lives in the frame's modifier, so it survives the section change.
            f.Mod[3] = nj;
            _jChanged.Add(f);
            _jRound.Add(f);
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// The first call records the current J as the input value.
    /// </summary>
    private double JInput(Frame f)
    {
        double j;
        // TorsionStep reaches this before its first change to a beam, so the value stored is the
        // unchanged J.
        if (!_jInput.TryGetValue(f, out j)) _jInput[f] = j = f.Mod[3];
        return j;
    }

    /// <summary>
    /// Same test as TorsionOff, but returns text for each beam out of band.
    /// </summary>
    private IEnumerable<string> TorsionOffList(Checks ck)
    {
        foreach (var kv in ck.BeamShearForces)
        {
            Frame f = kv.Key;
            BeamSec s = D.Beam[f];
            if (_equilibrium.Contains(f)) continue;
            double t = kv.Value[1];
            double acp = s.B * s.H;
            double pcp = 2 * (s.B + s.H);
            double tcr = 0.2475 * Math.Sqrt(s.Fc) * acp * acp / pcp;
            // A high beam already at the 0.01 floor is not counted, since J cannot go lower.
            if (t > TorHi * tcr && f.Mod[3] > 0.0101 || _jChanged.Contains(f) && f.Mod[3] < JInput(f) - 1e-4 && t < TorLo * tcr)
                yield return f.Label + "/" + f.Story + " " + (t / tcr).ToString("0.000", C) + " J " + f.Mod[3].ToString("0.000", C);
        }
    }

    /// <summary>
    /// Counts beams outside the band; Run keeps tuning while this is above 0.
    /// </summary>
    public int TorsionOff(Checks ck)
    {
        int n = 0;
        foreach (var kv in ck.BeamShearForces)
        {
            Frame f = kv.Key;
            BeamSec s = D.Beam[f];
            if (_equilibrium.Contains(f)) continue;
            double t = kv.Value[1];
            double acp = s.B * s.H;
            double pcp = 2 * (s.B + s.H);
            double tcr = 0.2475 * Math.Sqrt(s.Fc) * acp * acp / pcp;
            // Low counts only beams cut below their input J.
            if (t > TorHi * tcr && f.Mod[3] > 0.0101 || _jChanged.Contains(f) && f.Mod[3] < JInput(f) - 1e-4 && t < TorLo * tcr)
                n++;
        }
        return n;
    }

    /// maximum tie spacing in the confinement zone
    private double S0(ColSec s)
    {
        // Special frames: min(6·bar, least side/4, 100); others: min(8·bar, 200, least side/2).
        // Example: special 500×500 with bar 20 gives 100.
        double least = Math.Min(s.B, s.H);
        if (S.FrameType != "special") return Math.Min(Math.Min(8 * s.BarDia, 200), least / 2);
        return Math.Min(Math.Min(6 * s.BarDia, least / 4), 100);
    }

    /// lightest ties (size, legs, spacing) that meet the required Av/s; null when nothing changes
    private ColSec PickTies(ColSec cur, double reqMaj, double reqMin)
    {
        // The largest allowed spacing comes from S0.
        double s0 = S0(cur);
        // Bars of 34 or more need ties of at least 12.
        double minDia = cur.BarDia >= 34 ? 12 : 10;
        ColSec best = null;
        double bestArea = double.MaxValue;
        foreach (double dia in TieSizes.Where(x => x >= minDia - 0.01))
        {
            double a = Capacity.BarArea(dia);
            // Leg counts range from half the bars plus one up to all bars on each face.
            for (int l2 = cur.N3 / 2 + 1; l2 <= cur.N3; l2++)
                for (int l3 = cur.N2 / 2 + 1; l3 <= cur.N2; l3++)
                    foreach (double sp in TieSpacings.Where(x => x <= s0 + 1e-6))
                    {
                        // Per size and leg count, the widest spacing that meets both requirements
                        // is taken, then the loop stops.
                        if (l2 * a / sp < reqMaj - 1e-6 || l3 * a / sp < reqMin - 1e-6) continue;
                        // Tie steel per length is (legs along H·H + legs along B·B)·bar
                        // area/spacing; the least wins.
                        double steel = (l2 * cur.H + l3 * cur.B) * a / sp;
                        if (steel < bestArea - 1e-9)
                        {
                            bestArea = steel;
                            best = cur.Clone();
                            best.TieDia = dia;
                            best.TieSpacing = sp;
                            best.Legs2 = l2;
                            best.Legs3 = l3;
                            best.Edge = cur.Cover + dia + cur.BarDia / 2;
                            best.Name = BaseName(cur) + "-S" + dia.ToString("0", C) + "@" + sp.ToString("0", C) + "-" + l2 + "x" + l3;
                        }
                        break;
                    }
        }
        // Returns null when the best ties equal the current ones, so callers see no change.
        if (best != null && best.TieDia == cur.TieDia && Math.Abs(best.TieSpacing - cur.TieSpacing) < 0.5
            && best.L2 == cur.L2 && best.L3 == cur.L3) return null;
        return best;
    }

    private static string BaseName(ColSec s)
    {
        // The base name is everything before "-S", the tie suffix; a name without it, or starting
        // with it, is kept whole.
        int i = s.Name.IndexOf("-S", StringComparison.Ordinal);
        return i <= 0 ? s.Name : s.Name.Substring(0, i);
    }

    /// column shear: stronger ties on the analysed section
    private int TieStep(Checks ck)
    {
        // For columns over the shear limit, stronger ties are fitted to the analysed section.
        int changed = 0;
        foreach (var f in ck.ColShear.Where(k => k.Value > ck.ColShearPass + 1e-9).Select(k => k.Key).ToList())
        {
            ColSec s = D.Col[f];
            // Skips errors, designed columns, and columns changed since the check.
            if (ck.ColShearErr[f] || s.Designed || ck.ColShearSec[f] != s.Name) continue;
            double[] req = ck.ColShearReq[f];
            // The requirement is divided by the pass ratio so ties meet it with that ratio.
            ColSec tied = PickTies(s, req[0] / ck.ColShearPass, req[1] / ck.ColShearPass);
            if (tied == null) continue;
            Change(f, s.Name, tied.Name, "ties (column shear " + ck.ColShear[f].ToString("0.00", C) + ")");
            D.Col[f] = tied;
            ck.ColShearSec[f] = tied.Name;
            changed++;
            // The check is updated in place with the new ties' ratio, so the round report and
            // ColShearStep see it.
            ck.ColShear[f] = Math.Max(req[0] / Checks.TieAvs(tied, true), req[1] / Checks.TieAvs(tied, false));
        }
        return changed;
    }

    /// column shear beyond what ties can give: a larger section
    private int ColShearStep(Checks ck)
    {
        // For columns still over the shear limit, a larger section is picked.
        int changed = 0;
        foreach (var f in ck.ColShear.Where(k => k.Value > ck.ColShearPass + 1e-9).Select(k => k.Key).ToList())
        {
            ColSec cur = D.Col[f];
            // Only the section that was analysed; a column re-tied in TieStep is skipped until
            // re-analysis.
            if (ck.ColShearSec[f] != cur.Name) continue;
            double[] req = ck.ColShearReq[f].Select(x => x / ck.ColShearPass).ToArray();
            double a14 = Capacity.BarArea(14);
            // Grow factor is the requirement over the strongest ties (all legs of 14 at 75), at
            // least 1.05. Example: twice that capacity needs 2.
            double grow = Math.Max(1.05, Math.Max(req[0] / (cur.N3 * a14 / 75), req[1] / (cur.N2 * a14 / 75)));
            // A shear error asks for at least 25% more area.
            if (ck.ColShearErr[f]) grow = Math.Max(grow, 1.25);
            ColSec upper = null;
            Frame up;
            if (D.Upper.TryGetValue(f, out up)) upper = D.Col[up];
            var larger = ColCandidates(cur, f).Where(c => c.Ag > cur.Ag + 1 && c.NBars >= cur.NBars
                && c.BarDia >= cur.BarDia - 0.01 && Capacity.Supports(c, upper)).ToList();
            // The smallest section meeting the factor; otherwise the largest available.
            ColSec pick = larger.Where(c => c.Ag >= cur.Ag * grow).OrderBy(c => c.Ag).ThenBy(c => Cost(c)).FirstOrDefault()
                ?? larger.OrderBy(c => c.Ag).LastOrDefault();
            if (pick == null)
                Say("   ⚠ column shear: no section passes for " + f.Label + "/" + f.Story);
            else
            {
                Change(f, cur.Name, pick.Name, "column shear " + ck.ColShear[f].ToString("0.00", C));
                D.Col[f] = pick;
                changed++;
            }
        }
        return changed;
    }

    /// hierarchy: every column supports the one above it
    private int Cascade()
    {
        // Walks every chain down from its top column, so any column that no longer supports the
        // one above gets its cheapest supporting candidate.
        int changed = 0;
        // Top columns have no upper neighbour.
        foreach (var top in D.Col.Keys.Where(x => !D.Upper.ContainsKey(x)).ToList())
        {
            Frame at = top;
            Frame lo;
            while (D.Lower.TryGetValue(at, out lo))
            {
                ColSec upper = D.Col[at];
                ColSec cur = D.Col[lo];
                // A column with no supporting candidate keeps its section.
                if (!Capacity.Supports(cur, upper))
                {
                    ColSec sup = ColCandidates(cur).FirstOrDefault(c => Capacity.Supports(c, upper));
                    if (sup != null)
                    {
                        Change(lo, cur.Name, sup.Name, "hierarchy");
                        D.Col[lo] = sup;
                        changed++;
                    }
                }
                at = lo;
            }
        }
        return changed;
    }

    /// record a section change; a trimmed member that grows again is frozen
    private void Change(Frame f, string from, string to, string why)
    {
        // A trimmed member that later grows for a reason other than trim, shrink or ties is
        // frozen; only exact "trim" and "shrink" are exempt.
        if (why != "trim" && why != "shrink" && !why.StartsWith("ties") && _trimmed.Contains(f)) _frozen.Add(f);
        // The reason carries the _why prefix.
        Rows.Add(f.Name + "," + f.Label + "," + f.Story + "," + from + "," + to + "," + _why + why);
    }

    /// <summary>
    /// Writes the seismic load data as CSV rows: patterns, response spectrum cases and the points
    /// of two named spectra.
    /// </summary>
    public void WriteLoads(string path)
    {
        // The header names six columns: kind, name, a, b, ecc, top.
        var lines = new List<string> { "kind,name,a,b,ecc,top" };
        foreach (AutoSeismic p in M.Seismic)
            lines.Add("pattern," + p.Pattern + "," + p.C.ToString("0.000000", C) + "," + p.K.ToString("0.0000", C) + ","
                + p.EccRatio.ToString("0.00000", C) + "," + p.TopStory);
        // Spectrum rows take the first load's scale factor in round-trip format, 0 when the case
        // has none.
        foreach (var lc in M.Cases.Values.Where(x => x.Type == "Response Spectrum"))
            lines.Add("spectrum," + lc.Name + "," + (lc.RsLoads.Count > 0 ? lc.RsLoads[0].SF : 0).ToString("R", C) + ","
                + (lc.RsLoads.Count > 0 ? lc.RsLoads[0].Function : "") + "," + lc.EccRatio.ToString("0.00000", C));
        // The two named spectra are written only when some response spectrum case uses them.
        foreach (var name in new[] { "2800v5-Site", "2800v4-Site" })
        {
            Spectrum fn;
            if (!M.Spectra.TryGetValue(name, out fn)
                || !M.Cases.Values.Any(c => c.Type == "Response Spectrum" && c.RsLoads.Any(r => r.Function == fn.Name))) continue;
            for (int k = 0; k < fn.T.Count; k++)
                lines.Add("function," + fn.Name + "," + fn.T[k].ToString("0.####", C) + "," + fn.V[k].ToString("0.#####", C) + ",");
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Writes every beam and column section as CSV.
    /// </summary>
    public void WriteSections(string path)
    {
        // Beams fill b and h, with J only for beams whose J was changed.
        var lines = new List<string>() { "frame,kind,section,b,h,n3,n2,bar,tie,tiespacing,cover,designed,jmod,legs2,legs3" };
        // Beam bar, tie and cover fields are written as 0.
        foreach (var kv in D.Beam)
            lines.Add(kv.Key.Name + ",beam," + kv.Value.Name + "," + kv.Value.B.ToString(CultureInfo.InvariantCulture) + "," + kv.Value.H.ToString(CultureInfo.InvariantCulture) + ",0,0,0,0,0,0,0,"
                + (_jChanged.Contains(kv.Key) ? kv.Key.Mod[3].ToString("0.000000", CultureInfo.InvariantCulture) : "") + ",,");
        foreach (var kv in D.Col)
        {
            var s = kv.Value; string sname = s.Name;
            // A non-designed column without a tie suffix gets one when its ties differ from the
            // base section of the same name, or when that base is missing.
            if (sname.IndexOf("-S", StringComparison.Ordinal) < 0 && !s.Designed)
            {
                ColSec b0;
                // Differences count beyond 0.1 in tie diameter, 0.5 in spacing, or any change in
                // leg counts.
                if (!D.ColBase.TryGetValue(sname, out b0) || Math.Abs(b0.TieDia - s.TieDia) > 0.1 || Math.Abs(b0.TieSpacing - s.TieSpacing) > 0.5 || b0.L2 != s.L2 || b0.L3 != s.L3)
                    sname = sname + "-S" + s.TieDia.ToString("0", CultureInfo.InvariantCulture) + "@" + s.TieSpacing.ToString("0", CultureInfo.InvariantCulture) + "-" + s.L2 + "x" + s.L3;
            }
            lines.Add(kv.Key.Name + ",col," + sname + "," + s.B.ToString(CultureInfo.InvariantCulture) + "," + s.H.ToString(CultureInfo.InvariantCulture) + ","
                + s.N3 + "," + s.N2 + "," + s.BarDia.ToString(CultureInfo.InvariantCulture) + "," + s.TieDia.ToString(CultureInfo.InvariantCulture) + "," + s.TieSpacing.ToString(CultureInfo.InvariantCulture) + "," + s.Cover.ToString(CultureInfo.InvariantCulture) + ","
                + (s.Designed ? 1 : 0) + ",," + s.L2 + "," + s.L3);
        }
        File.WriteAllLines(path, lines);
    }

    /// a drift move offered from outside the frame sections (walls)
    public class DriftOption
    {
        /// <summary>
        /// Name identifies the option for its provider.
        /// </summary>
        public string Name;
        /// <summary>
        /// Predicted reduction per drift constraint, in the order of the keys given to
        /// DriftOptions.
        /// </summary>
        public double[] Gain;
        /// <summary>
        /// Scored against member costs, so it must be in the same volume units.
        /// </summary>
        public double Cost;
        public object Tag;
    }
}
}
