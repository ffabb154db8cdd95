/*
 * Checks steel frame members against LRFD strength formulas and compares column and beam plastic
 * moment capacity at joints. Run skips links, frames with no section and frames whose material is
 * missing or non-steel. For each remaining frame, CollectForceRows gathers one force row per
 * design station and either per combo or per case. CheckMember then builds one SteelCapacity from
 * ComputeCapacity and scores every row with PmmInteraction and the shear capacities, keeping the
 * governing row. The largest compression found per frame is passed on to ComputeScwb, which sums
 * column and beam plastic moments at each joint. All results land in the Members and Scwb
 * dictionaries of one SteelChecks instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtabsSolver.Design
{
    // ============================================================
    //  Steel design checks to AISC 360 (LRFD): axial + bending
    //  interaction, shear, and column-vs-beam capacity ratios.
    //
    //    H1-1   Axial–flexure interaction
    //        Pu/(phi*Pn)  >= 0.2 ? Pu/(phi*Pn) + (8/9)(Muy/(phi*Mny)+Muz/(phi*Mnz)) <= 1
    //                            : Pu/(2*phi*Pn)+ (Muy/(phi*Mny)+Muz/(phi*Mnz)) <= 1
    //
    //    G2     Shear            phi*Vn = phi * 0.6*Fy*Aw*Cv1
    //
    //    E3/E7  Compression     phi_c = 0.90,  Pn = Fcr*Ae, with Fcr from
    //                            flexural and torsional buckling.
    //    F      Major-axis flex  phi_b = 0.90, Mn = min(Mp, LTB, FLB, WLB)
    //
    //    A column-vs-beam ratio is also produced at each joint:
    //    sum(1.1*Ry*Fy_beam*Zb over the beams) / sum(Zc*(Fy_col - Pu/Ag) over the
    //    columns). A ratio up to 1.0 passes.
    // ============================================================
    public class SteelCapacity
    {
        public double PhiPnT;          // tension capacity                       kN
        public double PhiPnC;          // compression capacity                   kN
        public double PhiMn3;          // major-axis flexural capacity           kN-m
        public double PhiMn2;          // minor-axis flexural capacity           kN-m
        public double PhiVn2;          // shear capacity (web/major axis)        kN
        public double PhiVn3;          // shear capacity (flange/minor axis)     kN
        /// <summary>
        /// Larger of the two flexural slenderness ratios KL/r. It is 1e6 when a radius of gyration
        /// is near zero.
        /// </summary>
        public double KLrMax;
        /// <summary>
        /// Governing elastic buckling stress: the smallest of the two flexural values and the
        /// torsional one.
        /// </summary>
        public double FeMPa;
        /// <summary>
        /// Critical compression stress, including the slender-pipe reduction when that applies.
        /// </summary>
        public double FcrMPa;
        /// <summary>
        /// Set only for I, Channel and DoubleChannel shapes; stays 0 for the others.
        /// </summary>
        public double LpM;
        public double LrM;
        /// <summary>
        /// Width-to-thickness ratios of flange and web, as computed for the section's normalized
        /// shape.
        /// </summary>
        public double LambdaF;
        public double LambdaW;
        public double LambdaHdF;
        public double LambdaMdF;
        /// <summary>
        /// Compact (P) and noncompact (R) limits used by the flexural local-buckling branches.
        /// </summary>
        public double LambdaPf;
        public double LambdaRf;
        public double LambdaHdW;
        public double LambdaMdW;
        public double LambdaPw;
        public double LambdaRw;
        /// <summary>
        /// Classification from the first ductility or compactness band that both flange and web
        /// satisfy.
        /// </summary>
        public SteelCompactness Compactness;
    }

    /// <summary>
    /// Governing outcome for one frame: the highest interaction ratio and the highest shear ratio,
    /// each with the forces of the row that produced it.
    /// </summary>
    public class SteelMemberResult
    {
        public Frame Frame;
        public SteelCapacity Capacity;
        public double PmmRatio;          // H1-1
        public double ShearRatio;        // V/phiVn
        public string GoverningEq;
        /// <summary>
        /// PuKN keeps the axial sign of the governing row (negative is compression); moments and
        /// shears are stored as magnitudes.
        /// </summary>
        public double PuKN, Mu3KNm, Mu2KNm;
        public double Vu2KN, Vu3KN;
        public SteelCompactness Compactness;
        public double MaxRatio => Math.Max(PmmRatio, ShearRatio);
        /// <summary>
        /// The 1e-9 tolerance lets a ratio that rounds to exactly 1.0 pass.
        /// </summary>
        public bool Pass => MaxRatio <= 1.0 + 1e-9;
    }

    /// <summary>
    /// Column-versus-beam moment comparison at one joint that has both steel columns and
    /// moment-connected steel beams.
    /// </summary>
    public class SteelJointScwb
    {
        public Joint Joint;
        public double SumMpcKNm;       // sum Zc (Fy_c - Pu/Ag) at columns
        public double SumMpbKNm;       // sum 1.1 Ry Fy_b Zb at beam ends
        public double Ratio;           // SumMpbKNm / SumMpcKNm (<=1 = OK)
        public bool Pass => Ratio <= 1.0 + 1e-9;
    }

    /// <summary>
    /// Holds all member and joint results for one run and reports the worst ratios and the failure
    /// count.
    /// </summary>
    public class SteelChecks
    {
        // AISC 360-16 resistance factors
        public const double PhiT_Yield = 0.90, PhiT_Rupture = 0.75, PhiC = 0.90, PhiB = 0.90, PhiV = 0.90;

        /// <summary>
        /// Keyed by frame; each checked frame gets exactly one entry, even when it had no force
        /// rows.
        /// </summary>
        public Dictionary<Frame, SteelMemberResult> Members = new Dictionary<Frame, SteelMemberResult>();
        public Dictionary<Joint, SteelJointScwb> Scwb = new Dictionary<Joint, SteelJointScwb>();

        /// <summary>
        /// Each worst value is 0 when its dictionary is empty, so an empty run reports no demand.
        /// </summary>
        public double WorstPmm   => Members.Count == 0 ? 0 : Members.Values.Max(x => x.PmmRatio);
        public double WorstShear => Members.Count == 0 ? 0 : Members.Values.Max(x => x.ShearRatio);
        public double WorstScwb  => Scwb.Count == 0 ? 0 : Scwb.Values.Max(x => x.Ratio);
        /// <summary>
        /// Counts member failures and joint failures together.
        /// </summary>
        public int    FailCount  => Members.Values.Count(x => !x.Pass) + Scwb.Values.Count(x => !x.Pass);

        /// <summary>Check one load case against steel members.</summary>
        public static SteelChecks RunCase(Analysis an, CaseResult res, double K = 1.0, double Cb = 1.0)
        {
            // Wraps a single case result in a case-insensitive dictionary and runs without combos,
            // so the raw case rows are checked directly.
            var h = new Dictionary<string, CaseResult>(StringComparer.OrdinalIgnoreCase) { [res.Case] = res };
            return Run(an, h, null, K, Cb);
        }

        public static SteelChecks Run(Analysis an, Dictionary<string, CaseResult> res, Combos combos = null,
            double defaultK = 1.0, double defaultCb = 1.0)
        {
            // Fresh result container for this call; nothing is shared between runs.
            var sc = new SteelChecks();
            var m  = an.M;
            // Largest compression per frame in kN, taken from the same rows that were checked,
            // then fed to the column side of ComputeScwb.
            var maxCompByFrame = new Dictionary<Frame, double>(); // compression magnitude for Mpc in SCWB

            foreach (var f in m.Frames)
            {
                // A frame is checked only if it is not a link, has a section, its material name
                // resolves, and either the section or the material is flagged as steel.
                if (f.IsLink || f.Sec == null) continue;
                if (!m.Materials.TryGetValue(f.Sec.Mat ?? "", out var mat)) continue;
                if (!f.Sec.IsSteel && !mat.IsSteel) continue;

                var forceRows = CollectForceRows(an, f, res, combos);
                // A frame with no force rows gets one all-zero row, so it still receives a result
                // with zero ratios.
                if (forceRows.Count == 0) forceRows.Add(new double[6]);

                // Braces carry axial-dominated loads: use K=1 (pin-pin).
                double K = f.IsBrace ? 1.0 : defaultK;

                // The same K is used for all three buckling axes, and every frame shares
                // defaultCb.
                var md = CheckMember(f, mat, forceRows, K, K, K, defaultCb);
                sc.Members[f] = md;

                double maxC = 0;
                // Axial force is negative in compression, so negating it yields compression
                // magnitude. A row with -300 gives maxC = 300.
                foreach (var fr in forceRows) if (-fr[0] > maxC) maxC = -fr[0];
                maxCompByFrame[f] = maxC;
            }

            // Runs after every member has been processed, because it needs the compression map for
            // all columns.
            ComputeScwb(m, maxCompByFrame, sc);
            return sc;
        }

        /// <summary>
        /// Station rows are stored under the key "frameName|stationIndex". Every station of every
        /// applicable case or combo is returned as a six-value force row.
        /// </summary>
        private static List<double[]> CollectForceRows(Analysis an, Frame f, Dictionary<string, CaseResult> res, Combos combos)
        {
            var rows = new List<double[]>();
            // number of design stations along this frame
            int nsta = 2;
            if (an.Stations != null)
            {
                var pr = an.Stations.FirstOrDefault(x => x.Item1 == f);
                if (pr != null && pr.Item2 != null) nsta = pr.Item2.Length;
            }
            // With design combos, each combo is expanded at every station through combos.Rows;
            // otherwise raw case rows are used.
            if (combos != null && combos.Design != null && combos.Design.Count > 0)
            {
                for (int i = 0; i < nsta; i++)
                    foreach (var c in combos.Design)
                    {
                        var r = combos.Rows(c, cs =>
                        {
                            // Returning null tells Rows that this case has no data for this
                            // station. Missing cases or stations therefore add nothing instead of
                            // throwing.
                            if (!res.TryGetValue(cs, out var cr) ||
                                !cr.FrameEnds.TryGetValue(f.Name + "|" + i, out var row)) return null;
                            return Tuple.Create(row, cr.Envelope);
                        }, 6, null, true);
                        rows.AddRange(r);
                    }
            }
            else
            {
                // Without combos, every case in res contributes each station row it holds.
                foreach (var cr in res.Values)
                    for (int i = 0; i < nsta; i++)
                        if (cr.FrameEnds.TryGetValue(f.Name + "|" + i, out var row)) rows.Add(row);
            }
            return rows;
        }

        /// <summary>Run AISC checks on one member against a list of forces.</summary>
        public static SteelMemberResult CheckMember(Frame f, Material mat, IEnumerable<double[]> forceRows,
            double Kx = 1.0, double Ky = 1.0, double Kz = 1.0, double Cb = 1.0)
        {
            var sec = f.Sec;
            // Unbraced length is the clear length between end offsets, floored at 1 mm (0.001 m)
            // so later divisions stay finite.
            double Lb = Math.Max(0.001, f.Length - f.OffI - f.OffJ);
            // Materialized once because the rows are enumerated twice.
            var rows = forceRows as IList<double[]> ?? forceRows.ToList();

            double maxComp = 0;
            // Largest compression in kN across all rows. It sets Cr in ComputeCapacity, which in
            // turn changes the web ductility limits.
            foreach (var row in rows) if (-row[0] > maxComp) maxComp = -row[0];

            // One capacity serves every row. Lb is used for all three buckling lengths and for
            // lateral-torsional buckling, and aeRatio 1 disables tension rupture.
            var cap = ComputeCapacity(sec, mat, Lb, Lb, Lb, Lb, Kx, Ky, Kz, Cb, maxComp, 1.0);

            double govPmm = 0, govShear = 0;
            // These defaults remain only when rows is empty; otherwise the first row always
            // replaces them, because the comparisons use >=.
            string gov = "H1-1b";
            double gu = 0, gmz = 0, gmy = 0;
            double gv2 = 0, gv3 = 0;
            foreach (var row in rows)
            {
                // Row layout: [0] axial, [1] V2, [2] V3, [4] minor moment, [5] major moment. Index
                // 3 is not read.
                double axial = row[0], v2 = Math.Abs(row[1]), v3 = Math.Abs(row[2]);
                double minor = Math.Abs(row[4]), major = Math.Abs(row[5]);
                string ge;
                double pmm = PmmInteraction(axial, major, minor, cap, out ge);
                // Because of >=, a later row that ties the maximum replaces the earlier one. With
                // all-zero rows, the last row is reported.
                if (pmm >= govPmm) { govPmm = pmm; gov = ge; gu = axial; gmz = major; gmy = minor; }
                // A zero capacity facing non-zero demand scores 99 so it fails clearly. Zero
                // demand on zero capacity scores 0.
                double rv2 = cap.PhiVn2 > 1e-9 ? v2 / cap.PhiVn2 : (v2 > 1e-9 ? 99 : 0);
                double rv3 = cap.PhiVn3 > 1e-9 ? v3 / cap.PhiVn3 : (v3 > 1e-9 ? 99 : 0);
                double sRatio = Math.Max(rv2, rv3);
                if (sRatio >= govShear) { govShear = sRatio; gv2 = v2; gv3 = v3; }
            }
            // The label switches to "Shear" only when shear strictly exceeds the interaction
            // ratio; on a tie, the H1-1 label stays.
            if (govShear > govPmm) gov = "Shear";

            return new SteelMemberResult
            {
                Frame = f, Capacity = cap,
                PmmRatio = govPmm, ShearRatio = govShear, GoverningEq = gov,
                PuKN = gu, Mu3KNm = gmz, Mu2KNm = gmy, Vu2KN = gv2, Vu3KN = gv3,
                Compactness = cap.Compactness
            };
        }

        // -----------------------------------------------------------------
        //  AISC capacity per member (single section, given KL/r)
        //  Units: mm, N, MPa (input section m -> converted internally)
        // -----------------------------------------------------------------
        public static SteelCapacity ComputeCapacity(FrameSection sec, Material mat,
            double Lx, double Ly, double Lz, double Lb,
            double Kx = 1.0, double Ky = 1.0, double Kz = 1.0, double Cb = 1.0,
            double PuCompKN = 0.0, double aeRatio = 1.0)
        {
            // Section properties must be filled before the m-based values below are read.
            sec.FillDerivedProperties(7850);

            // Grade defaults are applied only when Fy is not positive. The fallbacks below cover
            // any value still not positive.
            if (mat.Fy <= 0) Material.ApplySteelGradeDefaults(mat, null);
            double E  = mat.EMPa > 0 ? mat.EMPa : 200000;
            // Without a given G, G = E/2.6; with E = 200000 that is about 76923 MPa.
            double G  = mat.GMPa > 0 ? mat.GMPa : E / 2.6;
            double Fy = mat.FyMPa > 0 ? mat.FyMPa : 240;
            double Fu = mat.FuMPa > 0 ? mat.FuMPa : 370;

            // Section values are in metres. Scaling by powers of 1000 gives mm^2, mm^4, mm^3 and
            // mm^6, so stress times area comes out in N and stress times modulus in N-mm.
            double A   = sec.A * 1e6;       // m^2 -> mm^2
            double Ix  = sec.I33 * 1e12, Iy = sec.I22 * 1e12;
            double Sx  = sec.S33 * 1e9,  Sy = sec.S22 * 1e9;
            double Zx  = sec.Z33 * 1e9,  Zy = sec.Z22 * 1e9;
            double J   = sec.J * 1e12,  Cw = sec.Cw * 1e18;
            double rxM = sec.rx * 1000, ryM = sec.ry * 1000;
            double dM  = sec.d * 1000, bfM = sec.bf * 1000, tfM = sec.tf * 1000, twM = sec.tw * 1000;
            // Web clear height d - 2tf, floored so width-to-thickness ratios stay finite.
            double hWeb2  = Math.Max(0.001, dM - 2 * tfM);
            // Shared factor for most limits. With E = 200000 and Fy = 345, sqrtEF is about 24.08.
            double sqrtEF = Math.Sqrt(E / Fy);

            var cap = new SteelCapacity();

            // ---------- tension ----------
            string shape = FrameSection.NormalizeSteelShape(sec.Shape);
            double nominalTension = Fy * A;
            // Rupture is checked only when aeRatio is below 1. With Fu 450, aeRatio 0.85 and A
            // 5000 mm^2, rupture gives 1434 kN against 1552 kN for yield (Fy 345), so rupture
            // governs.
            double ruptureTension = aeRatio < 0.999999999 ? PhiT_Rupture * Fu * aeRatio * A : double.PositiveInfinity;
            cap.PhiPnT = Math.Min(PhiT_Yield * nominalTension, ruptureTension) *1e-3;

            double nominalCompression = Fy * A;
            // Cr is compression demand over 0.9 Fy A. For Pu 500 kN, Fy 345 and A 10000 mm^2, Cr
            // is about 0.161, which selects the Cr > 0.125 branch of the web limits.
            double Cr = nominalCompression > 0 ? Math.Max(0, PuCompKN * 1000 / (0.90 * nominalCompression)) : 0;

            // ----- compactness -----
            // lamCf / lamCw: slender-element limits for compression
            double lamF, lamW, lamPf, lamRf, lamPw, lamRw, lamCf, lamCw, HdF, MdF, HdW, MdW;
            if (shape == "Box/Tube")
            {
                // Flat widths of a box are taken as the outer dimension less three wall
                // thicknesses.
                double bi = Math.Max(0.001, bfM - 3 * twM), hi = Math.Max(0.001, dM - 3 * tfM);
                lamF = tfM > 0 ? bi / tfM : 0; lamW = twM > 0 ? hi / twM : 0;
                lamPf = 1.12 * sqrtEF; lamRf = 1.40 * sqrtEF;
                lamPw = 2.42 * sqrtEF; lamRw = 5.70 * sqrtEF;
                lamCf = 1.40 * sqrtEF; lamCw = 1.40 * sqrtEF;
                HdF = 0.55 * sqrtEF; MdF = 1.12 * sqrtEF;
                HdW = 0.55 * sqrtEF; MdW = 1.12 * sqrtEF;
            }
            else if (shape == "Pipe")
            {
                // Uses tw as the wall thickness, falling back to tf; the ratio is diameter over
                // thickness.
                double t = twM > 0 ? twM : tfM;
                lamF = t > 0 ? dM / t : 0; lamW = lamF;
                lamPf = 0.07 * E / Fy; lamRf = 0.31 * E / Fy;
                lamCf = 0.11 * E / Fy;
                lamPw = lamPf; lamRw = lamRf; lamCw = lamCf;
                HdF = 0.038 * E / Fy; MdF = 0.044 * E / Fy;
                HdW = HdF; MdW = MdF;
            }
            else if (shape == "Angle")
            {
                // Uses the thinner positive thickness of the two legs and the longer leg length.
                double t = Math.Max(0.001, Math.Min(tfM > 0 ? tfM : twM, twM > 0 ? twM : tfM));
                lamF = Math.Max(dM, bfM) / t; lamW = lamF;
                lamPf = 0.54 * sqrtEF; lamRf = 0.91 * sqrtEF;
                lamCf = 0.45 * sqrtEF;
                lamPw = lamPf; lamRw = lamRf; lamCw = lamCf;
                HdF = 0.30 * sqrtEF; MdF = 0.38 * sqrtEF;
                HdW = HdF; MdW = MdF;
            }
            else if (shape == "Channel")
            {
                lamF = tfM > 0 ? bfM / tfM : 0; lamW = twM > 0 ? hWeb2 / twM : 0;
                lamPf = 0.38 * sqrtEF; lamRf = 1.0 * sqrtEF;
                lamPw = 3.76 * sqrtEF; lamRw = 5.70 * sqrtEF;
                lamCf = 0.56 * sqrtEF; lamCw = 1.49 * sqrtEF;
                HdF = 0.30 * sqrtEF; MdF = 0.38 * sqrtEF;
                // Web limits fall as axial demand rises. At Cr = 0.05, HdW is 2.45*sqrtEF*0.9535;
                // above Cr = 0.125, the values are floored at 1.49*sqrtEF.
                HdW = Cr <= 0.125 ? 2.45 * sqrtEF * (1 - 0.93 * Cr) : Math.Max(0.77 * sqrtEF * (2.93 - Cr), 1.49 * sqrtEF);
                MdW = Cr <= 0.125 ? 3.76 * sqrtEF * (1 - 2.75 * Cr) : Math.Max(1.12 * sqrtEF * (2.33 - Cr), 1.49 * sqrtEF);
            }
            else // I/Wide Flange and DoubleChannel
            {
                double bfFlange = shape == "DoubleChannel" ? Math.Max(twM, (bfM - sec.Spacing * 1000) * 0.5) : bfM * 0.5;
                lamF = tfM > 0 ? bfFlange / tfM : 0;
                lamW = twM > 0 ? hWeb2 / twM : 0;
                lamPf = 0.38 * sqrtEF; lamRf = 1.0 * sqrtEF;
                lamPw = 3.76 * sqrtEF; lamRw = 5.70 * sqrtEF;
                lamCf = 0.56 * sqrtEF; lamCw = 1.49 * sqrtEF;
                HdF = 0.30 * sqrtEF; MdF = 0.38 * sqrtEF;
                HdW = Cr <= 0.125 ? 2.45 * sqrtEF * (1 - 0.93 * Cr) : Math.Max(0.77 * sqrtEF * (2.93 - Cr), 1.49 * sqrtEF);
                MdW = Cr <= 0.125 ? 3.76 * sqrtEF * (1 - 2.75 * Cr) : Math.Max(1.12 * sqrtEF * (2.33 - Cr), 1.49 * sqrtEF);
            }
            cap.LambdaF = lamF; cap.LambdaW = lamW; cap.LambdaPf = lamPf; cap.LambdaRf = lamRf;
            cap.LambdaPw = lamPw; cap.LambdaRw = lamRw; cap.LambdaHdF = HdF; cap.LambdaMdF = MdF;
            cap.LambdaHdW = HdW; cap.LambdaMdW = MdW;
            // Bands are tested from strictest to loosest, and both elements must pass. A flange
            // within HdF but a web only within MdW gives ModeratelyDuctile.
            cap.Compactness = lamF <= HdF && lamW <= HdW ? SteelCompactness.HighlyDuctile
                : lamF <= MdF && lamW <= MdW ? SteelCompactness.ModeratelyDuctile
                : lamF <= lamPf && lamW <= lamPw ? SteelCompactness.Compact
                : lamF <= lamRf && lamW <= lamRw ? SteelCompactness.Noncompact : SteelCompactness.Slender;

            double KLxMm = Kx * Lx * 1000, KLyMm = Ky * Ly * 1000, KLzMm = Kz * Lz * 1000;
            // A radius of gyration near zero gives KL/r = 1e6. That drives Fe, and so compression
            // capacity, toward zero.
            double klrX = rxM > 1e-6 ? KLxMm / rxM : 1e6;
            double klrY = ryM > 1e-6 ? KLyMm / ryM : 1e6;
            cap.KLrMax = Math.Max(klrX, klrY);

            // AISC 360 E3: elastic buckling stress  Fe = pi^2 E / (KL/r)^2
            double FeX = Math.PI * Math.PI * E / (klrX * klrX);
            // Fe is a stress in MPa. At KL/r = 100 with E = 200000, Fe = 197.4 MPa.
            double FeY = Math.PI * Math.PI * E / (klrY * klrY);
            // torsional buckling for open shapes
            double FeZ = double.PositiveInfinity;
            // Torsional buckling is computed only for open shapes with positive total inertia and
            // length. Closed box and pipe sections keep FeZ infinite.
            if (Ix + Iy > 0 && KLzMm > 1e-6 && shape != "Box/Tube" && shape != "Pipe")
            {
                double PzC = Math.PI * Math.PI * E * Cw / (KLzMm * KLzMm);
                FeZ = (PzC + G * J) / (Ix + Iy);
                // A non-positive torsional stress is ignored rather than allowed to govern.
                if (FeZ <= 0) FeZ = double.PositiveInfinity;
            }
            double Fe = Math.Min(FeX, Math.Min(FeY, FeZ));
            cap.FeMPa = Fe;

            double Re = Fy / Fe;
            // For Fy = 345 and Fe = 197.4, Re is about 1.748, which is at most 2.25, so Fcr =
            // 0.658^1.748 * 345, about 166 MPa. Above 2.25, the elastic 0.877 Fe applies.
            double Fcr = (Re <= 2.25)
                ? Math.Pow(0.658, Re) * Fy
                : 0.877 * Fe;
            cap.FcrMPa = Fcr;

            // Compression: phi_c Pn = phi_c Fcr Ae (AISC E3/E7)
            double Ae = A;
            if (shape == "Pipe")
            {
                // A slender pipe reduces Fcr by a factor applied to Fy, but only when that factor
                // is below 1.
                if (lamF > lamCf && lamF > 0)
                {
                    double Reff = 0.038 * E / (Fy * lamF) + 2.0 / 3.0;
                    if (Reff < 1.0)
                    {
                        double FcrEff = Reff * Fy / Fe <= 2.25 ? Reff * Math.Pow(0.658, Reff * Fy / Fe) * Fy : 0.877 * Fe;
                        Fcr = Math.Min(Fcr, FcrEff);
                        cap.FcrMPa = Fcr;
                    }
                }
            }
            else
            {
                // For other shapes, slender flanges and webs reduce area instead of stress. Each
                // lost area is (1 - red) times the element area.
                double areaLoss = 0;
                if (lamF > lamCf && tfM > 0 && Fcr > 0)
                {
                    double ca = shape == "Box/Tube" ? 0.20 : 0.22;
                    double FelF = Math.Pow((shape == "Box/Tube" ? 1.38 : 1.49) * lamCf / lamF, 2) * Fy;
                    // The reduction factor is capped at 1, so an element never adds area.
                    double red = Math.Min(1.0, (1 - ca * Math.Sqrt(FelF / Fcr)) * Math.Sqrt(FelF / Fcr));
                    // Flange area counted: a box uses two flat widths, an angle one leg, and other
                    // shapes two full flanges.
                    double edgeA = shape == "Box/Tube"
                        ? 2.0 * Math.Max(0.0, bfM - 2 * twM) * tfM
                        : (shape == "Angle" ? bfM * tfM : 2.0 * bfM * tfM);
                    areaLoss += Math.Max(0, (1 - red) * edgeA);
                }
                // Angles skip the web reduction because their single slenderness is already
                // covered by the flange branch.
                if (lamW > lamCw && twM > 0 && Fcr > 0 && shape != "Angle")
                {
                    double cw = 0.18;
                    double FelW = Math.Pow(1.31 * lamCw / lamW, 2) * Fy;
                    double red = Math.Min(1.0, (1 - cw * Math.Sqrt(FelW / Fcr)) * Math.Sqrt(FelW / Fcr));
                    double webA = (shape == "Box/Tube" || shape == "DoubleChannel" ? 2.0 : 1.0) * hWeb2 * twM;
                    areaLoss += Math.Max(0, (1 - red) * webA);
                }
                // Effective area never drops below 10% of the gross area.
                Ae = Math.Max(0.1 * A, A - areaLoss);
            }
            double PnC = Fcr * Ae;                          // N
            cap.PhiPnC = PhiC * PnC * 1e-3;                  // kN

            // ---------- major-axis bending ----------
            double Mp3 = Fy * Zx;
            // An angle's plastic moment is capped at 1.5 Fy Sx.
            if (shape == "Angle") Mp3 = Math.Min(Mp3, 1.5 * Fy * Sx);
            double MnP3 = Mp3;
            double LbMm = Lb * 1000;
            // Lateral-torsional buckling is evaluated only for I, Channel and DoubleChannel
            // shapes; other shapes use only their local-buckling limits.
            if (shape == "I/Wide Flange" || shape == "Channel" || shape == "DoubleChannel")
            {
                double Lp = 1.76 * ryM * sqrtEF;
                double ho = Math.Max(0.001, dM - tfM);
                // rts squared is sqrt(Iy Cw)/Sx, falling back to ry squared when any of these is
                // not positive.
                double rts2 = Sx > 0 && Iy > 0 && Cw > 0 ? Math.Sqrt(Iy * Cw) / Sx : ryM * ryM;
                double rts = Math.Sqrt(Math.Max(1e-6, rts2));
                // The c factor uses the channel geometry ratio; every other shape here uses 1.
                double c = shape == "Channel" && Cw > 0 ? ho * 0.5 * Math.Sqrt(Iy / Cw) : 1.0;
                double cLtb = Sx * ho > 0 ? J * c / (Sx * ho) : 0;
                double ltbX1 = 0.7 * Fy / E;
                double Lr = 1.95 * rts * (E / (0.7 * Fy)) * Math.Sqrt(cLtb + Math.Sqrt(cLtb * cLtb + 6.76 * ltbX1 * ltbX1));
                cap.LpM = Lp * 1e-3; cap.LrM = Lr * 1e-3;

                double MnLtb = Mp3;
                // The LTB reduction applies only when Lb exceeds Lp and Lr exceeds Lp; otherwise
                // MnLtb stays Mp.
                if (LbMm > Lp && Lr > Lp)
                {
                    // Inelastic range: linear from Mp at Lp down to 0.7 Fy Sx at Lr, scaled by Cb
                    // and then capped at Mp.
                    if (LbMm <= Lr)
                        MnLtb = Cb * (Mp3 - (Mp3 - 0.7 * Fy * Sx) * (LbMm - Lp) / (Lr - Lp));
                    else
                    {
                        // Elastic range uses Lb/rts as the slenderness.
                        double rcrT = LbMm / rts;
                        MnLtb = Cb * Math.PI * Math.PI * E / (rcrT * rcrT) * Math.Sqrt(1 + 0.078 * cLtb * rcrT * rcrT) * Sx;
                    }
                    MnLtb = Math.Min(Mp3, MnLtb);
                }
                MnP3 = Math.Min(MnP3, MnLtb);

                // flange local buckling limits
                if (lamF > lamPf)
                {
                    // Noncompact flanges interpolate between Mp and 0.7 Fy Sx. Slender flanges use
                    // an elastic value whose kc term is clamped to the range 0.35 to 0.76.
                    double MnFlb = lamF <= lamRf
                        ? Mp3 - (Mp3 - 0.7 * Fy * Sx) * (lamF - lamPf) / Math.Max(1e-6, lamRf - lamPf)
                        : 0.9 * E * Math.Max(0.35, Math.Min(0.76, 4.0 / Math.Sqrt(Math.Max(1.0, lamW)))) * Sx / (lamF * lamF);
                    MnP3 = Math.Min(MnP3, MnFlb);
                }
                // web local buckling limits
                if (lamW > lamPw)
                {
                    // The slender web branch uses the web-to-flange area ratio capped at 10, and
                    // its reduction factor is floored at 0.5.
                    double MnWlb = lamW <= lamRw
                        ? Mp3 - (Mp3 - Fy * Sx) * (lamW - lamPw) / Math.Max(1e-6, lamRw - lamPw)
                        : Math.Max(0.5, 1 - Math.Min(10.0, hWeb2 * twM / Math.Max(0.001, bfM * tfM)) / (1200 + 300 * Math.Min(10.0, hWeb2 * twM / Math.Max(0.001, bfM * tfM))) * (lamW - 5.7 * sqrtEF)) * Fy * Sx;
                    MnWlb = Math.Min(Mp3, MnWlb);
                    MnP3 = Math.Min(MnP3, MnWlb);
                }
            }
            else if (shape == "Box/Tube")
            {
                // F7.2 flange local buckling, F7.3 web local buckling
                if (lamF > lamPf)
                {
                    // Box flange and web branches use closed-form interpolation. Each slender
                    // branch has a 0.5 Fy Sx floor, and each result is capped at Mp.
                    double MnFlb = lamF <= lamRf
                        ? Mp3 - (Mp3 - Fy * Sx) * (3.57 * lamF / sqrtEF - 4.0)
                        : Fy * Sx * Math.Max(0.5, 1 - 0.25 * (lamF - lamRf) / lamRf);
                    MnP3 = Math.Min(MnP3, Math.Min(Mp3, MnFlb));
                }
                if (lamW > lamPw)
                {
                    double MnWlb = lamW <= lamRw
                        ? Mp3 - (Mp3 - Fy * Sx) * (0.305 * lamW / sqrtEF - 0.738)
                        : Fy * Sx * Math.Max(0.5, lamRw / lamW);
                    MnP3 = Math.Min(MnP3, Math.Min(Mp3, MnWlb));
                }
            }
            else if (shape == "Pipe")
            {
                if (lamF > lamPf)
                {
                    // For a pipe, the noncompact and slender cases scale Sx by a stress that
                    // depends on D/t.
                    double MnLn = lamF <= lamRf
                        ? (0.021 * E / lamF + Fy) * Sx
                        : 0.33 * E / lamF * Sx;
                    MnP3 = Math.Min(MnP3, MnLn);
                }
            }
            else if (shape == "Angle")
            {
                if (lamF > lamPf)
                {
                    // Angle leg buckling is floored at 0.1 Fy Sx.
                    double Mln = lamF <= lamRf
                        ? Fy * Sx * (2.43 - 1.72 * lamF / sqrtEF)
                        : 0.71 * E * Sx / (lamF * lamF);
                    MnP3 = Math.Min(MnP3, Math.Max(0.1 * Fy * Sx, Mln));
                }
            }
            // Converts N-mm to kN-m.
            cap.PhiMn3 = PhiB * MnP3 *1e-6;                  // kN-m

            // ---------- minor-axis bending ----------
            double Mn2 = Math.Min(Fy * Zy, 1.6 * Fy * Sy);
            double MnP2 = Mn2;
            if (shape == "I/Wide Flange" || shape == "Channel" || shape == "DoubleChannel")
            {
                // For I-type shapes, minor-axis flange buckling interpolates toward 0.7 Fy Sy; its
                // slender branch is elastic.
                if (lamF > lamPf)
                {
                    double MnFWlb = lamF <= lamRf
                        ? Mn2 - (Mn2 - 0.7 * Fy * Sy) * (lamF - lamPf) / Math.Max(1e-6, lamRf - lamPf)
                        : 0.69 * E * Sy / (lamF * lamF);
                    MnP2 = Math.Min(MnP2, MnFWlb);
                }
            }
            else if (shape == "Box/Tube" && lamW > lamPf)
            {
                // For a box, minor-axis bending tests the web ratio lamW against the flange limits
                // lamPf and lamRf.
                double MnFWlb = lamW <= lamRf
                    ? Mn2 - (Mn2 - Fy * Sy) * (3.57 * lamW / sqrtEF - 4.0)
                    : Fy * Sy * Math.Max(0.5, lamRf / lamW);
                MnP2 = Math.Min(MnP2, Math.Min(Mn2, MnFWlb));
            }
            else if (shape == "Pipe")
            {
                // A round pipe has no minor axis, so it takes the major-axis result.
                MnP2 = MnP3;
            }
            cap.PhiMn2 = PhiB * MnP2 *1e-6;                  // kN-m

            // ---------- shear ----------
            double phiV = PhiV;
            double av2, av3;
            double cv1 = 1.0;
            // For a pipe, each axis gets half the gross area as shear area.
            if (shape == "Pipe")
            {
                av2 = 0.5 * A;
                av3 = 0.5 * A;
            }
            else if (shape == "Box/Tube")
            {
                // For a box, each axis uses two walls, with flat lengths taken as the outer
                // dimension less three thicknesses.
                av2 = 2.0 * Math.Max(0.001, dM - 3 * tfM) * twM;
                av3 = 2.0 * Math.Max(0.001, bfM - 3 * twM) * tfM;
                cv1 = WebShearCv1(lamW, E, Fy, 5.0);
            }
            else if (shape == "DoubleChannel")
            { av2 = 2.0 * dM * twM; av3 = 2.0 * bfM * tfM; cv1 = WebShearCv1(lamW, E, Fy, 5.34); }
            else if (shape == "Angle")
            { av2 = dM * twM; av3 = bfM * tfM; cv1 = WebShearCv1(lamW, E, Fy, 1.2); }
            else
            {
                av2 = dM * twM;
                av3 = 2.0 * bfM * tfM;
                // A stocky I-shape web (lamW up to 2.24*sqrtEF) uses phi = 1.0 with Cv1 = 1. Other
                // webs keep phi 0.9 and a reduced Cv1.
                bool plasticWeb = shape == "I/Wide Flange" && lamW <= 2.24 * sqrtEF;
                if (plasticWeb) phiV = 1.0;
                else cv1 = WebShearCv1(lamW, E, Fy, 5.34);
            }
            // Minor-axis shear always uses PhiV with no Cv1 reduction, while major-axis shear uses
            // the branch-selected phi and Cv1.
            cap.PhiVn2 = phiV * 0.6 * Fy * av2 * cv1 *1e-3;  // kN
            cap.PhiVn3 = PhiV * 0.6 * Fy * av3 *1e-3;        // kN

            return cap;
        }

        /// <summary>
        /// Returns 1 up to 1.10*sqrt(kv E/Fy), an inverse taper up to 1.37*sqrt(kv E/Fy), and an
        /// elastic value beyond. With kv 5.34, E 200000 and Fy 345, the limits are about 61.2 and
        /// 76.2, so h/tw = 70 gives 0.874.
        /// </summary>
        private static double WebShearCv1(double hwTw, double E, double Fy, double kv)
        {
            // A zero or negative ratio means the web is unknown, and it is treated as fully
            // effective.
            if (hwTw <= 1e-6) return 1.0;
            double limit1 = 1.10 * Math.Sqrt(kv * E / Fy);
            if (hwTw <= limit1) return 1.0;
            double limit2 = 1.37 * Math.Sqrt(kv * E / Fy);
            if (hwTw <= limit2) return limit1 / hwTw;
            return 1.51 * kv * E / (hwTw * hwTw * Fy);
        }

        // -----------------------------------------------------------------
        //  H1-1 PmmInteraction
        //        Pu >= 0.2 * phi*Pn :  Pu/(phi*Pn) + (8/9)(Muy/(phi*Mny)+Muz/(phi*Mnz)) <= 1
        //                            :  0.5*Pu/(phi*Pn) + (Muy/(phi*Mny)+Muz/(phi*Mnz)) <= 1
        // -----------------------------------------------------------------
        public static double PmmInteraction(double puKN, double mu3KNm, double mu2KNm,
            SteelCapacity cap, out string eq)
        {
            // Positive axial is tension and uses the tension capacity; zero and negative values
            // use compression capacity.
            double pu = Math.Abs(puKN);
            double phiPn = puKN > 0 ? cap.PhiPnT : cap.PhiPnC;   // tension vs compression
            // Zero capacity with non-zero demand yields 99, so the member reports failure instead
            // of dividing by zero.
            double ratioP = phiPn > 1e-9 ? pu / phiPn : (pu > 1e-9 ? 99 : 0);
            double ratioM3 = cap.PhiMn3 > 1e-9 ? Math.Abs(mu3KNm) / cap.PhiMn3 : (Math.Abs(mu3KNm) > 1e-9 ? 99 : 0);
            double ratioM2 = cap.PhiMn2 > 1e-9 ? Math.Abs(mu2KNm) / cap.PhiMn2 : (Math.Abs(mu2KNm) > 1e-9 ? 99 : 0);

            // Example: P 0.3, M3 0.4 and M2 0.1 give 0.3 + (8/9)(0.5), about 0.744. With P at 0.1,
            // the result is 0.05 + 0.5 = 0.55.
            if (ratioP >= 0.2)
            {
                eq = "H1-1a";
                return ratioP + (8.0 / 9.0) * (ratioM3 + ratioM2);
            }
            else
            {
                eq = "H1-1b";
                return 0.5 * ratioP + (ratioM3 + ratioM2);
            }
        }

        // -----------------------------------------------------------------
        //  Strong-Column / Weak-Beam
        //  sum(Mpc) / sum(Mpb) at a joint >= 1.0 favours a beam hinge.
        // -----------------------------------------------------------------
        private static void ComputeScwb(StructuralModel m, Dictionary<Frame, double> maxCompKN, SteelChecks sc)
        {
            // group frames by joint
            var colAt  = new Dictionary<Joint, List<Frame>>();
            // Beams are grouped only at ends without a major-moment release, so pinned ends add no
            // beam moment.
            var beamAt = new Dictionary<Joint, List<Frame>>();
            // Columns are registered at both ends; braces, links and non-steel frames are skipped.
            foreach (var f in m.Frames)
            {
                if (f.IsLink || f.IsBrace || f.Sec == null) continue;
                if (!m.Materials.TryGetValue(f.Sec.Mat ?? "", out var mat)) continue;
                if (!f.Sec.IsSteel && !mat.IsSteel) continue;
                if (f.IsColumn)
                {
                    foreach (var j in new[] { f.I, f.J })
                    {
                        if (!colAt.TryGetValue(j, out var l)) colAt[j] = l = new List<Frame>();
                        l.Add(f);
                    }
                }
                else
                {
                    if (!f.RelI[5]) { if (!beamAt.TryGetValue(f.I, out var l)) beamAt[f.I] = l = new List<Frame>(); l.Add(f); }
                    if (!f.RelJ[5]) { if (!beamAt.TryGetValue(f.J, out var l)) beamAt[f.J] = l = new List<Frame>(); l.Add(f); }
                }
            }

            foreach (var kv in beamAt)
            {
                var jt = kv.Key;
                // Only joints with at least one moment-connected beam and at least one column get
                // a result.
                if (!colAt.TryGetValue(jt, out var cols) || cols.Count == 0) continue;

                double sumMpc = 0;
                foreach (var c in cols)
                {
                    // A column or beam whose material name does not resolve is left out of its
                    // sum.
                    if (!m.Materials.TryGetValue(c.Sec.Mat ?? "", out var mat)) continue;
                    c.Sec.FillDerivedProperties(7850);
                    // Compression defaults to 0 when the column has no entry.
                    double pu; maxCompKN.TryGetValue(c, out pu);
                    // Axial stress reduces the column's yield stress, which is floored at 0. A
                    // section with no area contributes nothing.
                    double fyMod = c.Sec.A > 1e-9 ? Math.Max(0, mat.Fy - pu / c.Sec.A) : 0;
                    sumMpc += c.Sec.Z33 * fyMod;
                }
                double sumMpb = 0;
                foreach (var b in kv.Value)
                {
                    if (!m.Materials.TryGetValue(b.Sec.Mat ?? "", out var mat)) continue;
                    b.Sec.FillDerivedProperties(7850);
                    // Ry falls back to 1.1 when the material gives none.
                    double ry = mat.Ry > 0 ? mat.Ry : 1.1;
                    // Expected plastic moment for column-vs-beam capacity: 1.1 Ry Fy Z.
                    sumMpb += ry * 1.1 * mat.Fy * b.Sec.Z33;
                }
                // A ratio is recorded only when beams give a positive sum. A near-zero column sum
                // gives 99, which fails the joint.
                if (sumMpb > 0)
                    sc.Scwb[jt] = new SteelJointScwb
                    {
                        Joint = jt, SumMpcKNm = sumMpc, SumMpbKNm = sumMpb,
                        Ratio = sumMpc > 1e-9 ? sumMpb / sumMpc : 99.0
                    };
            }
        }
    }
}
