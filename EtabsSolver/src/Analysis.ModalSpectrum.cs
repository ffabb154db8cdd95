/*
 * Computes natural modes from the flexibility of the mass degrees of freedom, then builds an
 * enveloped response-spectrum result from them. Modal must run first: it fills Periods, Omega,
 * ModeShapes and the participation factors that SolveSpectrum reads. For each horizontal spectrum
 * load, SolveSpectrum scales every mode shape by its spectral displacement and evaluates diaphragm
 * displacements, drifts, station, pier and extra forces and base shear per mode. It then combines
 * modes by CQC or SRSS, optionally adding a rigid part, and combines directions by ABS or SRSS.
 * Accidental torsion comes from one static solve whose absolute responses are added on top.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks;
namespace EtabsSolver
{
public partial class Analysis
{
 /// <summary>
 /// Each switch is read once, when the class is initialized. An unset variable is null, so "!="
 /// tests default to true and "==" tests default to false.
 /// </summary>
 public static bool FreeFloorMembrane = Environment.GetEnvironmentVariable("SOLVER_FREEFLOOR_MEMBRANE") != "0";
 public static bool EccFromStoryShear = Environment.GetEnvironmentVariable("SOLVER_ECCSHEAR") != "0";   // accidental torsion from the story-shear distribution; "0" disables
 /// <summary>
 /// Holds "carry" when the variable is unset.
 /// </summary>
 public static readonly string RigidSplit = Environment.GetEnvironmentVariable("SOLVER_RIGID_SPLIT") ?? "carry";
 public static bool ReleaseAtFlexEnd = Environment.GetEnvironmentVariable("SOLVER_RELEASE_FLEX") == "1";
 public static bool FrameEdgePartial = Environment.GetEnvironmentVariable("SOLVER_NOFRAMEEDGEPARTIAL") != "1";
 public static double WallAxisSign = 1;
 /// <summary>
 /// SolveSpectrum uses this to choose each mode's periodic weight perF.
 /// </summary>
 public static bool RigidLinearPeriodic = Environment.GetEnvironmentVariable("SOLVER_RIGIDLIN") == "1";         // F(w) = sqrt(1-a^2(w)); "lin" = 1-a(w)
 public static bool TieRotations = Environment.GetEnvironmentVariable("SOLVER_TIEROT") == "1";
 public static bool TieCubic = Environment.GetEnvironmentVariable("SOLVER_TIELIN") != "1";
 public static bool DeckTies = Environment.GetEnvironmentVariable("SOLVER_DECKTIES") == "1";
 public static bool TieChains = Environment.GetEnvironmentVariable("SOLVER_NOTIECHAINS") != "1";
 public static bool TieSameStory = Environment.GetEnvironmentVariable("SOLVER_TIESAMESTORY") == "1";
 public static bool TieBeams = Environment.GetEnvironmentVariable("SOLVER_TIEEXACT") != "1";
 public static bool TieAB = Environment.GetEnvironmentVariable("SOLVER_TIENOAB") != "1";
 /// <summary>
 /// Five abscissae symmetric about zero on [-1,1], with matching weights that sum to 2, the length
 /// of that interval.
 /// </summary>
 static readonly double[] G5x = new double[] { -0.9061798459, -0.5384693101, 0, 0.5384693101, 0.9061798459 };
 static readonly double[] G5w = new double[] { 0.2369268851, 0.4786286705, 0.5688888889, 0.4786286705, 0.2369268851 };
 public static bool SemiRigidTorsionAsMoments = Environment.GetEnvironmentVariable("SOLVER_SRECC") == "moment";
 public partial class PierDef
 {
  public string Label, Story;
  public double Zb, Zt;                       // elevations
  public double Xb, Yb, Xt, Yt;               // in-plane end positions
 }

 private bool IsActive(Joint j) { return Active[j.Index]; }

 /// <summary>Modal analysis on the mass-DOF subspace through the mass-scaled flexibility matrix.</summary>
 public void Modal(int nModes)
 {
  // One flexibility column is taken per mass DOF, so cost and memory grow with nm times NEq.
  int nm = MassDofs.Count;
  var cols = new double[nm][];
  // Unit vectors at each mass equation; after SolveMany each column holds the full displacement
  // field for a unit force there.
  for (int j = 0; j < nm; j++) { cols[j] = new double[NEq]; cols[j][MassDofs[j].Eq] = 1; }
  KModal.SolveMany(cols);
  var Am = new double[nm, nm];
  // Negative masses are clamped to zero so the square root stays real; such DOFs drop out of Am
  // and get zero shape below.
  double[] sq = MassDofs.Select(t => Math.Sqrt(Math.Max(0, t.C))).ToArray();
  for (int i = 0; i < nm; i++) for (int j = 0; j < nm; j++) Am[i, j] = sq[i] * cols[j][MassDofs[i].Eq] * sq[j];
  // Averages the off-diagonal pairs so the matrix given to Jacobi is exactly symmetric despite
  // solver round-off.
  for (int i = 0; i < nm; i++) for (int j = i + 1; j < nm; j++) { double v = (Am[i, j] + Am[j, i]) / 2; Am[i, j] = Am[j, i] = v; }
  double[] lam; double[,] W;
  Jacobi.Eigen(Am, out lam, out W);
  // Eigenvalues of the mass-scaled flexibility are 1/omega², so largest first means longest period
  // first. Values at or below 1e-14 are dropped, which can leave fewer than nModes.
  var order = Enumerable.Range(0, nm).Where(i => lam[i] > 1e-14).OrderByDescending(i => lam[i]).Take(nModes).ToArray();
  int nOut = order.Length;
  Periods = new double[nOut]; Omega = new double[nOut]; ModeShapes = new double[nOut][];
  Gamma0 = new double[nOut]; Gamma1 = new double[nOut]; MassRatioX = new double[nOut]; MassRatioY = new double[nOut];
  // Total mass along X and Y, weighted by each DOF's influence coefficient; used as the
  // denominators of the mass ratios.
  double mx = 0, my = 0; for (int a = 0; a < nm; a++) { mx += MassDofs[a].C * _ix[a]; my += MassDofs[a].C * _iy[a]; }
  for (int n = 0; n < nOut; n++)
  {
   int col = order[n];
   // Here w is omega²; for example, lam = 0.01 gives omega = 10 rad/s and a period of about 0.628
   // s.
   double w = 1 / lam[col]; Omega[n] = Math.Sqrt(w); Periods[n] = 2 * Math.PI / Omega[n];
   var u = new double[nm];
   // Converts the eigenvector back from mass-scaled coordinates, u = W/sqrt(m); for unit
   // eigenvectors this makes uᵀMu = 1.
   for (int j = 0; j < nm; j++) u[j] = sq[j] > 0 ? W[j, col] / sq[j] : 0;
   var x = new double[NEq];
   for (int j = 0; j < nm; j++)
   {
    // Expands the shape to every equation as K⁻¹(omega²·M·u), reusing the flexibility columns, so
    // massless DOFs get consistent values.
    double sc = w * MassDofs[j].C * u[j];
    if (sc == 0) continue;
    var col_ = cols[j];
    for (int i = 0; i < NEq; i++) x[i] += sc * col_[i];
   }
   ModeShapes[n] = x;
   double g0 = 0, g1 = 0;
   for (int j = 0; j < nm; j++) { g0 += MassDofs[j].C * u[j] * _ix[j]; g1 += MassDofs[j].C * u[j] * _iy[j]; }
   // With mass-normalized u, gamma²/total mass is the fraction of mass the mode activates in that
   // direction.
   Gamma0[n] = g0; Gamma1[n] = g1; MassRatioX[n] = g0 * g0 / mx; MassRatioY[n] = g1 * g1 / my;
  }
 }

 /// <summary>CQC response spectrum.</summary>
 public CaseResult SolveSpectrum(LoadCase lc)
 {
  var res = new CaseResult { Case = lc.Name, Envelope = true };
  // Set for the duration of this call when the modal stiffness is a separate object from K; it is
  // cleared just before returning.
  _noGeo = !ReferenceEquals(KModal, K);
  // Modes are limited by the modal case's MaxModes when that case exists; the "?? ''" keeps a null
  // name from being passed to ContainsKey.
  int n = Math.Min(Periods.Length, M.Cases.ContainsKey(lc.ModalCase ?? "") ? M.Cases[lc.ModalCase].MaxModes : Periods.Length);
  var rho = new double[n, n]; double zt = lc.Damping;
  for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
   {
    // SRSS gives an identity correlation matrix. With CQC, equal frequencies (r = 1) give
    // 16ζ²/16ζ² = 1, and the coefficient falls off as the frequencies separate.
    if (lc.ModalCombo.StartsWith("SRSS", StringComparison.OrdinalIgnoreCase)) rho[i, j] = i == j ? 1 : 0;
    else { double r = Omega[j] / Omega[i]; rho[i, j] = 8 * zt * zt * (1 + r) * Math.Pow(r, 1.5) / ((1 - r * r) * (1 - r * r) + 4 * zt * zt * r * (1 + r) * (1 + r)); }
   }
  // Drift pairs and stations are built on first use and reused by later cases.
  if (DriftPairs == null) BuildDriftPairs(); if (Stations == null) BuildStations();
  var alpha = new double[n]; var perF = new double[n];     // rigid(weight) fraction and the structural fraction's recombination weight
  for (int i = 0; i < n; i++)
  {
   double f = Omega[i] / (2 * Math.PI); double a = 0;
   // The rigid fraction rises log-linearly between RigidF1 and RigidF2. For example, with F1 = 2
   // and F2 = 8, f = 4 gives ln2/ln4 = 0.5, so perF is 0.866, or 0.5 in linear mode.
   if (lc.RigidResponse)
    a = f <= lc.RigidF1 ? 0 : f >= lc.RigidF2 ? 1 : Math.Log(f / lc.RigidF1) / Math.Log(lc.RigidF2 / lc.RigidF1);
   alpha[i] = a; perF[i] = RigidLinearPeriodic ? 1 - a : Math.Sqrt(Math.Max(0, 1 - a * a));
  }
  bool rigidAbs = lc.RigidCombo.StartsWith("Abs", StringComparison.OrdinalIgnoreCase);
  var dirRes = new List<Dictionary<string, double[]>>();   // per-direction responses: D|diaph|k, R|ji|jj|k, F|fr|j
  var baseP = new List<double[]>(); var ecc = new List<Dictionary<Diaphragm, double>>(); var eccSt = new List<Dictionary<Story, double>>();
  var semiSt = new Dictionary<Story, List<Joint>>();
  if (lc.EccRatio > 0 && M.SemiRigid.Count > 0)
   foreach (var st in M.Stories.Where(s => !Diaphs.Any(d => d.Story == s.Name) && M.Areas.Any(a => a.Kind == "Floor" && a.Story == s.Name && a.Diaphragm != null && M.SemiRigid.Contains(a.Diaphragm))))
   {
    var nodes = M.JointList.Where(j => DiaphOf[j.Index] == null && JMass[j.Index] > 0 && j.Story == st.Name && Active[j.Index]
            && Expr[6 * j.Index].Length == 1 && Expr[6 * j.Index + 1].Length == 1).ToList();
    if (nodes.Count > 0) semiSt[st] = nodes;
   }
  foreach (var rs in lc.RsLoads)
  {
   if (rs.Dir > 1) { Log.Add("RS " + lc.Name + ": vertical direction ignored"); continue; }
   M.Spectra.TryGetValue(rs.Function, out var spec);
   var y = new double[n];
   for (int i = 0; i < n; i++)
   {
    double sa = spec.At(Periods[i]) * rs.SF; double G = rs.Dir == 0 ? Gamma0[i] : Gamma1[i];
    // Modal displacement amplitude is participation times spectral acceleration divided by omega².
    y[i] = G * sa / (Omega[i] * Omega[i]);
   }
   var Rs = new List<string>(); var vecs = new List<double[]>();
   var modalU = new double[n][]; for (int m = 0; m < n; m++) modalU[m] = ModeShapes[m].Select(v => v * y[m]).ToArray();
   foreach (var d in Diaphs)
    for (int k = 0; k < 3; k++) { Rs.Add("D|" + d.Key + "|" + k); vecs.Add(Enumerable.Range(0, n).Select(m => modalU[m][d.Eq + k]).ToArray()); }
   foreach (var drp in DriftPairs)
    for (int k = 0; k < 2; k++)
    {
     Rs.Add("R|" + drp.Item1.Name + "|" + drp.Item2.Name + "|" + k + "|" + drp.Item3);
     double dz = drp.Item1.Z - drp.Item2.Z;
     // Drift per mode is the displacement difference of the two joints divided by their height
     // difference, taken before modal combination.
     vecs.Add(Enumerable.Range(0, n).Select(m => (JointDisp(modalU[m], drp.Item1)[k] - JointDisp(modalU[m], drp.Item2)[k]) / dz).ToArray());
    }
   // reconstituted base shear (per-mode sum; CQC of modal bases would not preserve participation)
   var Vm = new double[3][]; for (int k = 0; k < 3; k++) Vm[k] = new double[n];
   // Per-mode inertia force on each rigid diaphragm in the load direction; the story-shear branch
   // below may replace the combined value.
   var forceByDiaph = Diaphs.ToDictionary(d => d, d => new double[n]);
   var storySh = semiSt.ToDictionary(kv => kv.Key, kv => new double[n]);
   for (int m = 0; m < n; m++)
   {
    double w2 = Omega[m] * Omega[m];
    for (int q = 0; q < MassDofs.Count; q++)
    {
     var t = MassDofs[q];
     // Inertia force m·omega²·u at each mass DOF, summed through the influence coefficients into
     // per-mode base shear in X and Y.
     double s = t.C * w2 * modalU[m][t.Eq];
     Vm[0][m] += s * _ix[q]; Vm[1][m] += s * _iy[q];
    }
    foreach (var d in Diaphs) forceByDiaph[d][m] = d.Mass * w2 * modalU[m][d.Eq + rs.Dir];
    foreach (var kv in semiSt) { double fa = 0; foreach (var j in kv.Value) fa += JMass[j.Index] * w2 * modalU[m][Expr[6 * j.Index + rs.Dir][0].Eq]; storySh[kv.Key][m] = fa; }
   }
   var frVals = new Dictionary<string, double[][]>();           // all stations / piers, parallel over frames
   // Each frame's arrays are built locally. Only the insertion into the shared dictionary is
   // locked, because Dictionary is not safe for concurrent writes.
   Parallel.ForEach(Stations, s =>
   {
    int ns = s.Item2.Length;
    var fl = new double[ns][][];
    for (int t = 0; t < ns; t++) { fl[t] = new double[6][]; for (int k = 0; k < 6; k++) fl[t][k] = new double[n]; }
    for (int m = 0; m < n; m++)
     for (int t = 0; t < ns; t++)
     {
      var f = StationForces(s.Item1, s.Item2[t], modalU[m], null);
      for (int i = 0; i < 6; i++) fl[t][i][m] = f[i];
     }
    lock (frVals) for (int t = 0; t < ns; t++) frVals[s.Item1.Name + "|" + t] = fl[t];
   });
   foreach (var pr in PierDefs)
    for (int end = 0; end < 2; end++)
    {
     var fl = new double[6][]; for (int k = 0; k < 6; k++) fl[k] = new double[n];
     for (int m = 0; m < n; m++) { var f = PierForce(pr, modalU[m], end); for (int i = 0; i < 6; i++) fl[i][m] = f[i]; }
     frVals[PierKey(pr, end)] = fl;
    }
   foreach (var kv in Extra)
   {
    var per = Enumerable.Range(0, n).Select(m => kv.Value(modalU[m])).ToArray();
    // Component count is taken from the first mode's result; the rows are transposed into one
    // per-mode vector per component.
    int ne = per.Length > 0 ? per[0].Length : 0;
    var rows = new double[ne][];
    for (int e = 0; e < ne; e++) rows[e] = Enumerable.Range(0, n).Select(m => per[m][e]).ToArray();
    frVals["X:" + kv.Key] = rows;
   }
   Func<double[], double> cqc = v =>      // CQC over non-rigid modes; a=w_rigid; combine non-rigid with 1-w_rigid
   {
    double s = 0, r = 0;
    for (int i = 0; i < n; i++)
    {
     if (v[i] == 0) continue;
     // The periodic part is the CQC of v·perF. The rigid part is the signed sum of v·alpha, so
     // rigid contributions add algebraically across modes.
     double vp = v[i] * perF[i]; r += v[i] * alpha[i];
     for (int j = 0; j < n; j++) s += vp * rho[i, j] * v[j] * perF[j];
    }
    double up = Math.Sqrt(Math.Max(0, s));
    // For example, a periodic part of 3 and a rigid part of 4 give 5 under SRSS and 7 under
    // absolute sum.
    return lc.RigidResponse ? (rigidAbs ? up + Math.Abs(r) : Math.Sqrt(up * up + r * r)) : up;
   };
   var cqcd = new Dictionary<string, double[]>();
   // Drift and diaphragm keys hold a single value; frame keys hold one combined value per force
   // component.
   for (int r = 0; r < Rs.Count; r++) cqcd[Rs[r]] = new[] { cqc(vecs[r]) };
   foreach (var kv in frVals) cqcd["F|" + kv.Key] = kv.Value.Select(cqc).ToArray();
   dirRes.Add(cqcd);
   baseP.Add(new[] { cqc(Vm[0]), cqc(Vm[1]) });
   var cd = forceByDiaph.ToDictionary(kv => kv.Key, kv => cqc(kv.Value));
   // Story-shear method: each diaphragm takes its story's shear increment in proportion to its mass.
   if (EccFromStoryShear)
   {
    // Levels are the stories above index 0, ordered by elevation. baseZ is the index-0 elevation,
    // or MinValue when there is none, so no mass is excluded.
    var lev = M.Stories.Where(x => x.Index > 0).OrderBy(x => x.Elev).ToList();
    double baseZ = M.Stories.Where(x => x.Index == 0).Select(x => x.Elev).DefaultIfEmpty(double.MinValue).First();
    // A mass belongs to the lowest level whose elevation, plus 0.01 tolerance, is at or above it;
    // anything higher goes to the top level.
    Func<double, int> levOf = z => { for (int i = 0; i < lev.Count; i++) if (z <= lev[i].Elev + 0.01) return i; return lev.Count - 1; };
    var mSlabByStory = new double[lev.Count]; var fByLevel = new double[lev.Count][];
    for (int i = 0; i < lev.Count; i++) fByLevel[i] = new double[n];
    var lat = rs.Dir == 0 ? _ix : _iy;
    for (int j = 0; j < MassDofs.Count; j++) if (lat[j] != 0 && _mZ[j] > baseZ + 0.01)
     {
      int l = levOf(_mZ[j]); mSlabByStory[l] += MassDofs[j].C;
      for (int m = 0; m < n; m++) fByLevel[l][m] += MassDofs[j].C * Omega[m] * Omega[m] * modalU[m][MassDofs[j].Eq];
     }
    var cum = new double[n]; double vAbove = 0; var vByLevel = new double[lev.Count];
    for (int i = lev.Count - 1; i >= 0; i--)                   // top-down running sum: story shear at each level
    {
     var rl = fByLevel[i]; for (int m = 0; m < n; m++) cum[m] += rl[m];
     // Story shear is the combined value of the cumulative per-mode forces. The level force is the
     // drop from the level above, floored at zero. For example, shears of 160 and 100 give an
     // increment of 60.
     var v = cqc((double[])cum.Clone()); vByLevel[i] = Math.Max(0, v - vAbove); vAbove = v;
    }
    // A diaphragm holding half its level's mass takes half that increment. NoEcc diaphragms get
    // zero.
    foreach (var d in Diaphs) { int l = levOf(d.Z); cd[d] = d.NoEcc ? 0 : mSlabByStory[l] > 0 ? vByLevel[l] * d.Mass / mSlabByStory[l] : 0; }
   }
   ecc.Add(cd);
   eccSt.Add(storySh.ToDictionary(kv => kv.Key, kv => cqc(kv.Value)));
  }
  bool abs = lc.DirCombo.StartsWith("ABS", StringComparison.OrdinalIgnoreCase);
  // ABS adds the absolute per-direction values, because each one comes out of a square root;
  // otherwise the directions are combined by SRSS.
  Func<IEnumerable<double>, double> dc = vv => abs ? vv.Sum() : Math.Sqrt(vv.Sum(x => x * x));
  var final = new Dictionary<string, double[]>();
  // The key set comes from the first direction; every direction produces the same keys, since the
  // diaphragms, pairs, stations, piers and extras do not change between loads.
  foreach (var k in dirRes[0].Keys) final[k] = Enumerable.Range(0, dirRes[0][k].Length).Select(i => dc(dirRes.Select(d => d[k][i]))).ToArray();
  // accidental torsion applies at every level (diaphragm and semi-rigid)
  if (lc.EccRatio > 0)
  {
   var eccF = new double[NEq]; int rsIdx = 0;
   foreach (var rs in lc.RsLoads.Where(l => l.Dir <= 1))
   {
    foreach (var d in Diaphs)
     if (!d.NoEcc) { double span = rs.Dir == 0 ? d.MaxY - d.MinY : d.MaxX - d.MinX; eccF[d.Eq + 2] += lc.EccRatio * span * ecc[rsIdx][d]; }
    foreach (var kv in eccSt[rsIdx])
     SemiRigidTorsion(kv.Key, new AutoSeismic { Dir = rs.Dir, EccSign = 1, EccRatio = lc.EccRatio }, kv.Value, eccF, null);
    rsIdx++;
   }
   // Torques from all directions share one vector and one solve; the absolute results are then
   // added to every enveloped quantity.
   var dEcc = (double[])eccF.Clone(); KModal.Solve(dEcc);
   foreach (var d in Diaphs) for (int k = 0; k < 3; k++) final["D|" + d.Key + "|" + k][0] += Math.Abs(dEcc[d.Eq + k]);
   foreach (var drp in DriftPairs) for (int k = 0; k < 2; k++)
     final["R|" + drp.Item1.Name + "|" + drp.Item2.Name + "|" + k + "|" + drp.Item3][0] += Math.Abs((JointDisp(dEcc, drp.Item1)[k] - JointDisp(dEcc, drp.Item2)[k]) / (drp.Item1.Z - drp.Item2.Z));
   foreach (var s in Stations) for (int ix = 0; ix < s.Item2.Length; ix++)
    { var ff = StationForces(s.Item1, s.Item2[ix], dEcc, null); var dst = final["F|" + s.Item1.Name + "|" + ix]; for (int k = 0; k < 6; k++) dst[k] += Math.Abs(ff[k]); }
   foreach (var pr in PierDefs) for (int end = 0; end < 2; end++)
    { var ff = PierForce(pr, dEcc, end); var dst = final["F|" + PierKey(pr, end)]; for (int k = 0; k < 6; k++) dst[k] += Math.Abs(ff[k]); }
   foreach (var kv in Extra) { var ff = kv.Value(dEcc); var dst = final["F|X:" + kv.Key]; for (int k = 0; k < dst.Length; k++) dst[k] += Math.Abs(ff[k]); }
  }
  foreach (var d in Diaphs) res.Diaph[d.Key] = Enumerable.Range(0, 3).Select(k => final["D|" + d.Key + "|" + k][0]).ToArray();
  foreach (var kv in final.Where(k => k.Key.StartsWith("R|")))
  {
   // Key parts are R, joint i, joint j, axis and pair label; the drift is stored per joint and
   // axis, and per label and axis.
   var p = kv.Key.Split('|'); string k = p[4] + "|" + (p[3] == "0" ? "X" : "Y");
   res.JointDrift[p[1] + "|" + (p[3] == "0" ? "X" : "Y")] = kv.Value[0];
   // Pairs that share a label keep the largest drift.
   double old; res.Drift[k] = res.Drift.TryGetValue(k, out old) ? Math.Max(old, kv.Value[0]) : kv.Value[0];
  }
  foreach (var kv in final.Where(k => k.Key.StartsWith("F|"))) res.FrameEnds[kv.Key.Substring(2)] = kv.Value;
  // Base shear is combined across directions with the same rule as the other results.
  res.Base[0] = dc(baseP.Select(b => b[0]));
  res.Base[1] = dc(baseP.Select(b => b[1]));
  _noGeo = false;
  return res;
 }
}
}
