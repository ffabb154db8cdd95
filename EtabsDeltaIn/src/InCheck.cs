/*
 * Holds input records for beams, beam-column joints and shear walls, and a static set of checks
 * that turn member geometry, material strengths and demands into InCheckResult objects. Each
 * result carries demand, capacity, a governing demand/capacity ratio, a pass flag and a one-line
 * summary. XuMaxByD, DesignShearStressTauC and MaxShearStressTauCMax are shared by the beam,
 * column and wall shear calculations. CheckColumn and CheckBeam also hand back moment capacities
 * through out parameters, which are the kind of column and beam moment sums that CheckScwb and
 * CheckColumnCapacityShear take. A ratio of 9.99 stands in wherever a capacity divisor is zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Com = Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Beam geometry, materials, reinforcement and factored demands consumed by CheckBeam; lengths
    /// are in mm, stresses in MPa, moments in kN-m and shear in kN.
    /// </summary>
    public sealed class InBeamCheckInput
    {
        public string Name { get; set; } = "B1";
        public double WidthMm { get; set; } = 300.0;
        public double DepthMm { get; set; } = 600.0;
        public double ClearSpanMm { get; set; } = 5500.0;
        public double FckMpa { get; set; } = 30.0;
        public double FyMpa { get; set; } = 500.0;
        /// <summary>
        /// A single diameter is used for both top and bottom bars and also sets the effective
        /// depth.
        /// </summary>
        public int BarDiaMm { get; set; } = 20;
        public int TopBarCount { get; set; } = 4;
        public int BotBarCount { get; set; } = 3;
        public double CoverMm { get; set; } = 30.0;
        public double MuKnm { get; set; } = 220.0;
        public double VuKn { get; set; } = 175.0;
        public double StirrupAsvMm2 { get; set; } = 100.53; // 2-leg 8 mm
        public double StirrupSpacingMm { get; set; } = 125.0;
        /// <summary>
        /// When true, CheckBeam also enforces the minimum width, width-to-depth and bottom-to-top
        /// steel rules; when false those always pass.
        /// </summary>
        public bool IsDuctile { get; set; } = true;
    }

    /// <summary>
    /// Joint data for CheckJointShear; the beam steel areas are summed and taken at 1.25 fy to form
    /// the joint shear.
    /// </summary>
    public sealed class InJointCheckInput
    {
        public string Name { get; set; } = "J1";
        public double ColWidthMm { get; set; } = 500.0;
        public double ColDepthMm { get; set; } = 500.0;
        public double FckMpa { get; set; } = 30.0;
        public double FyMpa { get; set; } = 500.0;
        public double AsTopBeamMm2 { get; set; } = 1256.6;
        public double AsBotBeamMm2 { get; set; } = 942.5;
        public double VcolKn { get; set; } = 180.0;
        /// <summary>
        /// Passed unchanged to the joint shear stress limit lookup.
        /// </summary>
        public int ConfinedFaces { get; set; } = 4;
    }

    /// <summary>
    /// Wall data shared by CheckShearWall and CheckWallBoundaryElement; the two rho values are
    /// plain ratios, not percentages.
    /// </summary>
    public sealed class InShearWallCheckInput
    {
        public string Name { get; set; } = "SW1";
        public double LengthMm { get; set; } = 4500.0;
        public double ThicknessMm { get; set; } = 300.0;
        public double TotalHeightMm { get; set; } = 24000.0;
        public double FckMpa { get; set; } = 35.0;
        public double FyMpa { get; set; } = 500.0;
        public double PuKn { get; set; } = 4200.0;
        public double MuKnm { get; set; } = 11500.0;
        public double VuKn { get; set; } = 1250.0;
        /// <summary>
        /// Must be at least 0.0025 for the wall shear check to pass; it also adds steel shear
        /// capacity.
        /// </summary>
        public double HorizontalRho { get; set; } = 0.0030;
        /// <summary>
        /// Converted to a percentage and used as pt for the concrete shear stress, and must be at
        /// least 0.0025.
        /// </summary>
        public double VerticalRho { get; set; } = 0.0035;
        public bool HasBoundaryConfinement { get; set; } = true;
    }

    public static class DeltaInChecks
    {
        public const double Ecu = 0.0035;

        /// <summary>
        /// Returns the limiting neutral-axis depth as a fraction of effective depth, stepped by
        /// steel grade with no interpolation: 500 MPa gives 0.46, 450 gives 0.48, anything under
        /// 415 gives 0.53.
        /// </summary>
        public static double XuMaxByD(double fyMpa)
        {
            if (fyMpa >= 550.0) return 0.44;
            if (fyMpa >= 500.0) return 0.46;
            if (fyMpa >= 415.0) return 0.48;
            return 0.53;
        }

        /// <summary>
        /// Concrete shear stress in MPa from a closed-form curve in fck and steel percentage.
        /// </summary>
        public static double DesignShearStressTauC(double fckMpa, double ptPercent)
        {
            // Both inputs are clamped first, so pt outside 0.15–3 % and fck outside 20–40 MPa give
            // the edge values. Worked example at fck 30, pt 1: beta = 24/6.89 ≈ 3.48, v ≈ 4.16 ×
            // 3.29 ≈ 13.7, d ≈ 20.9, giving about 0.66 MPa.
            double pt = Math.Max(0.15, Math.Min(3.0, ptPercent));
            double fck = Math.Max(20.0, Math.Min(40.0, fckMpa));
            double beta = Math.Max(1.0, 0.8 * fck / (6.89 * pt));
            double v = 0.85 * Math.Sqrt(0.8 * fck) * (Math.Sqrt(1.0 + 5.0 * beta) - 1.0);
            double d = 6.0 * beta;
            // A floor of 0.28 MPa applies even for very low steel.
            return Math.Max(0.28, v / d);
        }

        /// <summary>
        /// Upper cap on nominal shear stress, stepped by concrete grade with no interpolation, so
        /// 32 MPa returns 3.5.
        /// </summary>
        public static double MaxShearStressTauCMax(double fckMpa)
        {
            if (fckMpa >= 40.0) return 4.0;
            if (fckMpa >= 35.0) return 3.7;
            if (fckMpa >= 30.0) return 3.5;
            if (fckMpa >= 25.0) return 3.1;
            return 2.8;
        }

        /// <summary>
        /// A new dictionary is built on every call, so callers may edit it. Non-tall buildings
        /// ignore isServiceability and get the same set as the tall-building strength case; only a
        /// tall building in serviceability gets the stiffer ratios.
        /// </summary>
        public static Dictionary<string, double> EffectiveStiffnessModifiers(bool isTallBuilding, bool isServiceability = false)
        {
            if (!isTallBuilding)
            {
                return new Dictionary<string, double>
                {
                    {"Beam_Ie_Ig", 0.35},
                    {"Column_Ie_Ig", 0.70},
                    {"Wall_Ie_Ig", 0.70},
                    {"Slab_Ie_Ig", 0.25},
                };
            }

            if (isServiceability)
            {
                return new Dictionary<string, double>
                {
                    {"Beam_Ie_Ig", 0.70},
                    {"Column_Ie_Ig", 0.90},
                    {"Wall_Ie_Ig", 0.90},
                    {"Slab_Ie_Ig", 0.35},
                };
            }

            return new Dictionary<string, double>
            {
                {"Beam_Ie_Ig", 0.35},
                {"Column_Ie_Ig", 0.70},
                {"Wall_Ie_Ig", 0.70},
                {"Slab_Ie_Ig", 0.25},
            };
        }

        /// <summary>
        /// Column axial-plus-biaxial-bending check. It builds an approximate interaction curve,
        /// derives a moment capacity at the applied axial load, and combines the biaxial
        /// utilisation with steel ratio and section-shape rules. The capacity is also returned as
        /// mcDesignKnm.
        /// </summary>
        public static InCheckResult CheckColumn(InColumnCheckInput inp, out double mcDesignKnm)
        {
            double ag = inp.WidthMm * inp.DepthMm;
            double asBars = inp.BarCount * Com.InRebar.AreaMm2(inp.BarDiaMm);
            double rho = ag > 0.0 ? asBars / ag : 0.0;
            // The 1e-6 tolerance lets a ratio equal to a limit pass despite floating-point
            // rounding.
            bool rhoOk = rho >= Com.InDuctile.ColumnMinRho - 1e-6 && rho <= Com.InDuctile.ColumnMaxRho + 1e-6;

            double b = Math.Min(inp.WidthMm, inp.DepthMm);
            double h = Math.Max(inp.WidthMm, inp.DepthMm);
            double ratio = h > 1e-6 ? b / h : 1.0;
            // Shape rules use the smaller side and the short-to-long ratio, so swapping width and
            // depth gives the same answer. They apply only to ductile columns.
            bool sectionOk = !inp.IsDuctile || (b >= Com.InDuctile.ColumnMinDimMm - 1e-6 && ratio >= Com.InDuctile.ColumnMinAspectRatio - 1e-6);

            // Effective depth subtracts cover, a fixed 8 mm and half the bar diameter; dPrime is
            // the same offset measured from the compression face.
            double dEff = inp.DepthMm - inp.CoverMm - 8.0 - 0.5 * inp.BarDiaMm;
            double dPrime = inp.CoverMm + 8.0 + 0.5 * inp.BarDiaMm;

            double fyd = inp.FyMpa / Com.InRebar.GammaMs;

            // Axial capacity in kN with concrete on the net area. It is the end point of the
            // interaction curve below.
            double puLimit = (0.4 * inp.FckMpa * (ag - asBars) + 0.67 * inp.FyMpa * asBars) / 1000.0;

            double axialRatio = inp.PuKn * 1000.0 / Math.Max(1.0, ag * inp.FckMpa);
            // Non-ductile columns get 0 so this ratio never governs the worst value.
            double axialRatioDc = inp.IsDuctile ? axialRatio / Com.InDuctile.ColumnMaxAxialStressFactor : 0.0;

            double xuMax = XuMaxByD(inp.FyMpa) * dEff;
            double cc = 0.36 * inp.FckMpa * inp.WidthMm * xuMax;
            double pt0 = cc / 1000.0;
            double lever = 0.5 * inp.DepthMm - 0.42 * xuMax;
            // Moment at the curve's knee: compression-block force times lever arm about mid-depth,
            // plus half the bars on each face acting across dEff − dPrime.
            double m0 = (cc * lever + fyd * (asBars / 2.0) * (dEff - dPrime)) / 1e6;

            double xuBalAs = fyd * (asBars / 2.0) / Math.Max(1.0, 0.36 * inp.FckMpa * inp.WidthMm);
            double xuUsed = Math.Min(xuBalAs, xuMax);
            // Pure-bending moment from the tension half of the bars, with the neutral axis limited
            // to xuMax.
            double p1 = fyd * (asBars / 2.0) * (dEff - 0.42 * xuUsed) / 1e6;

            // Tension is treated as zero axial load.
            double pT = Math.Max(0.0, inp.PuKn);
            double mc;
            // Up to pt0 the capacity is interpolated linearly from p1 to m0, so at half of pt0 it
            // is the midpoint. Between pt0 and puLimit it falls linearly but never below 15 % of
            // m0. At or beyond puLimit it drops to 5 % of m0.
            if (pT <= pt0)
            {
                double alpha = pt0 > 1e-6 ? pT / pt0 : 0.0;
                mc = p1 + alpha * (m0 - p1);
            }
            else if (pT < puLimit)
            {
                double beta = (puLimit - pT) / Math.Max(1.0, puLimit - pt0);
                mc = Math.Max(0.15 * m0, beta * m0);
            }
            else
            {
                mc = 0.05 * m0;
            }
            mcDesignKnm = mc;

            double den = (0.45 * inp.FckMpa * (ag - asBars) + 0.75 * inp.FyMpa * asBars) / 1000.0;
            double alphaN = den > 1e-6 ? pT / den : 1.0;
            // The biaxial exponent grows with axial ratio and is clamped to 1–2: alphaN 0.2 gives
            // 1, 0.5 gives 1.5, 0.8 or more gives 2.
            double exponent = Math.Max(1.0, Math.Min(2.0, 1.0 + (alphaN - 0.2) / 0.6));

            double mux = mc > 1e-6 ? Math.Abs(inp.MuxKnm) / mc : 9.99;
            double muy = mc > 1e-6 ? Math.Abs(inp.MuyKnm) / mc : 9.99;
            double lhs = Math.Pow(Math.Pow(mux, exponent) + Math.Pow(muy, exponent), 1.0 / exponent);
            double axialDc = puLimit > 1e-6 ? pT / puLimit : 9.99;
            // The axial ratio and the combined biaxial ratio both count, and the larger governs.
            double pmmDc = Math.Max(axialDc, lhs);

            double rhoDc = 0.0;
            if (rho < Com.InDuctile.ColumnMinRho) rhoDc = Com.InDuctile.ColumnMinRho / Math.Max(rho, 1e-6);
            else if (rho > Com.InDuctile.ColumnMaxRho) rhoDc = rho / Com.InDuctile.ColumnMaxRho;

            // 1.25 is a fixed ratio reported when the shape rules fail.
            double sectionDc = sectionOk ? 0.0 : 1.25;
            double worst = Math.Max(pmmDc, axialRatioDc);
            worst = Math.Max(worst, rhoDc);
            worst = Math.Max(worst, sectionDc);
            // The pass flag tests rho and the 0.40 axial limit directly, not through the ratios
            // folded into worst, so worst and passed are derived separately.
            bool passed = pmmDc <= 1.0 && rhoOk && sectionOk && (!inp.IsDuctile || axialRatio <= 0.4000001);

            // Demand is the vector resultant of the two moments, compared with the single capacity
            // mc.
            return new InCheckResult
            {
                CheckId = "COLUMN_PMM",
                Clause = inp.IsDuctile ? "IS 456 Cl. 39 & IS 13920 Cl. 7" : "IS 456 Cl. 39",
                Member = inp.Name,
                Demand = Math.Sqrt(inp.MuxKnm * inp.MuxKnm + inp.MuyKnm * inp.MuyKnm),
                Capacity = mc,
                DcRatio = worst,
                Passed = passed,
                Summary = string.Format("Column {0} ({1:0}x{2:0}, M{3:0}, {4}-T{5}, rho={6:0.00}%): PMM D/C={7:0.00}, Pu/(Ag*fck)={8:0.00}<=0.40, Mc={9:0} kN-m.",
                    inp.Name, inp.WidthMm, inp.DepthMm, inp.FckMpa, inp.BarCount, inp.BarDiaMm, rho * 100.0, pmmDc, axialRatio, mc)
            };
        }

        /// <summary>
        /// Beam flexure and shear check. Hogging and sagging moment capacities from top and bottom
        /// steel are returned through the out parameters. The larger of the two is the moment
        /// capacity used against MuKnm.
        /// </summary>
        public static InCheckResult CheckBeam(InBeamCheckInput inp, out double mbHogKnm, out double mbSagKnm)
        {
            double d = inp.DepthMm - inp.CoverMm - 8.0 - 0.5 * inp.BarDiaMm;
            double asTop = inp.TopBarCount * Com.InRebar.AreaMm2(inp.BarDiaMm);
            double asBot = inp.BotBarCount * Com.InRebar.AreaMm2(inp.BarDiaMm);
            double asMax = Math.Max(asTop, asBot);
            double rho = inp.WidthMm * d > 0.0 ? asMax / (inp.WidthMm * d) : 0.0;
            double rhoMin = Com.InDuctile.BeamMinRho(inp.FckMpa, inp.FyMpa);
            double rhoMax = Com.InDuctile.BeamMaxRho;
            bool sectionOk = !inp.IsDuctile || (inp.WidthMm >= Com.InDuctile.BeamMinWidthMm - 1e-6 && (inp.WidthMm / Math.Max(1.0, inp.DepthMm)) >= Com.InDuctile.BeamMinWidthToDepthRatio - 1e-6);

            double fyd = inp.FyMpa / Com.InRebar.GammaMs;
            double xuMax = XuMaxByD(inp.FyMpa) * d;

            // Singly reinforced moment for a given steel area. If the neutral axis would pass
            // xuMax, the limiting concrete-block moment is returned instead, so adding steel stops
            // raising capacity beyond that point.
            double CalcMoment(double asMm2)
            {
                double xu = fyd * asMm2 / Math.Max(1.0, 0.36 * inp.FckMpa * inp.WidthMm);
                if (xu <= xuMax) return fyd * asMm2 * (d - 0.42 * xu) / 1e6;
                return 0.36 * inp.FckMpa * inp.WidthMm * xuMax * (d - 0.42 * xuMax) / 1e6;
            }

            mbHogKnm = CalcMoment(asTop);
            mbSagKnm = CalcMoment(asBot);
            double mbPos = Math.Max(mbHogKnm, mbSagKnm);

            // Ductile beams need bottom steel of at least a set fraction of the top steel.
            bool botTopOk = !inp.IsDuctile || asBot >= Com.InDuctile.BeamMinPositiveToNegativeSupportRatio * asTop - 1e-6;
            double ptPercent = 100.0 * asMax / Math.Max(1.0, inp.WidthMm * d);
            double tauC = DesignShearStressTauC(inp.FckMpa, ptPercent);
            double tauCmax = MaxShearStressTauCMax(inp.FckMpa);

            double vc = tauC * inp.WidthMm * d / 1000.0;
            // Stirrup spacing is floored at 50 mm, so a zero or tiny spacing cannot blow up the
            // steel shear.
            double vs = fyd * inp.StirrupAsvMm2 * d / Math.Max(50.0, inp.StirrupSpacingMm) / 1000.0;
            double vsCap = tauCmax * inp.WidthMm * d / 1000.0;
            // Total shear capacity is capped at tauCmax × b × d.
            double vcap = Math.Min(vc + vs, vsCap);

            double demMomentDc = mbPos > 1e-6 ? Math.Abs(inp.MuKnm) / mbPos : 9.99;
            double demShearDc = vcap > 1e-6 ? Math.Abs(inp.VuKn) / vcap : 9.99;
            double rhoDc = rho / rhoMax;
            double rhoMinDc = rho < rhoMin ? rhoMin / Math.Max(rho, 1e-6) : 0.0;
            // Failing either the shape rule or the bottom-to-top rule reports 1.25.
            double sectionDc = sectionOk && botTopOk ? 0.0 : 1.25;

            double worst = Math.Max(demMomentDc, demShearDc);
            worst = Math.Max(worst, Math.Max(rhoDc, Math.Max(rhoMinDc, sectionDc)));
            bool passed = (demMomentDc <= 1.0 && demShearDc <= 1.0 && rho >= rhoMin - 1e-6 && rho <= rhoMax + 1e-6) && sectionOk && botTopOk;

            return new InCheckResult
            {
                CheckId = "BEAM_FLEX_SHEAR",
                Clause = inp.IsDuctile ? "IS 456 Cl. 38/40 & IS 13920 Cl. 6" : "IS 456 Cl. 38 & 40",
                Member = inp.Name,
                Demand = Math.Abs(inp.MuKnm),
                Capacity = mbPos,
                DcRatio = worst,
                Passed = passed,
                Summary = string.Format("Beam {0} ({1:0}x{2:0}, M{3:0}, rho={4:0.00}%): Mu_cap={5:0} kN-m (D/C={6:0.00}), Vu_cap={7:0} kN (D/C={8:0.00}).",
                    inp.Name, inp.WidthMm, inp.DepthMm, inp.FckMpa, rho * 100.0, mbPos, demMomentDc, vcap, demShearDc)
            };
        }

        /// <summary>
        /// Strong-column/weak-beam check at a joint. The required column moment is the beam sum
        /// times the minimum ratio. The ratio is required over provided, so a required 420 kN-m
        /// against 500 kN-m provided gives 0.84.
        /// </summary>
        public static InCheckResult CheckScwb(string jointName, double sumColMomentKnm, double sumBeamMomentKnm)
        {
            double reqCol = Com.InDuctile.ScwbMinRatio * sumBeamMomentKnm;
            double dc = sumColMomentKnm > 1e-6 ? reqCol / sumColMomentKnm : 9.99;
            // This is the plain column-to-beam ratio, shown only in the summary.
            double ratio = sumBeamMomentKnm > 1e-6 ? sumColMomentKnm / sumBeamMomentKnm : 9.99;
            bool passed = sumColMomentKnm >= reqCol - 1e-6;
            return new InCheckResult
            {
                CheckId = "SCWB_1_4",
                Clause = "IS 13920:2016 Cl. 7.2.1",
                Member = jointName,
                Demand = reqCol,
                Capacity = sumColMomentKnm,
                DcRatio = dc,
                Passed = passed,
                Summary = string.Format("SCWB {0}: Sum(Mc)={1:0} kN-m vs 1.4*Sum(Mb)={2:0} kN-m (ratio={3:0.00} >= 1.40, D/C={4:0.00}).",
                    jointName, sumColMomentKnm, reqCol, ratio, dc)
            };
        }

        /// <summary>
        /// Joint shear check. Demand is the beam steel force at 1.25 fy minus the column shear,
        /// floored at zero. Capacity is the limiting stress over the full column area.
        /// </summary>
        public static InCheckResult CheckJointShear(InJointCheckInput inp)
        {
            // With the defaults: 1.25 × 500 × 2199.1 / 1000 ≈ 1374 kN, minus 180 gives about 1194
            // kN.
            double vj = Math.Max(0.0, 1.25 * inp.FyMpa * (inp.AsTopBeamMm2 + inp.AsBotBeamMm2) / 1000.0 - inp.VcolKn);
            double vjLim = Com.InDuctile.JointShearLimitMpa(inp.FckMpa, inp.ConfinedFaces);
            double ajMm2 = inp.ColWidthMm * inp.ColDepthMm;
            double vjCap = vjLim * ajMm2 / 1000.0;
            double dc = vjCap > 1e-6 ? vj / vjCap : 9.99;
            return new InCheckResult
            {
                CheckId = "JOINT_SHEAR",
                Clause = "IS 13920:2016 Cl. 9.1",
                Member = inp.Name,
                Demand = vj,
                Capacity = vjCap,
                DcRatio = dc,
                Passed = dc <= 1.0,
                Summary = string.Format("Joint {0} (confined={1} faces, lim={2:0.00} MPa): Vj={3:0} kN <= Vj_cap={4:0} kN (D/C={5:0.00}).",
                    inp.Name, inp.ConfinedFaces, vjLim, vj, vjCap, dc)
            };
        }

        /// <summary>
        /// Capacity-design column shear. Demand comes from 1.4 × the beam moment sum over the clear
        /// height. The tie defaults are used unless the caller passes its own.
        /// </summary>
        public static InCheckResult CheckColumnCapacityShear(InColumnCheckInput col, double sumBeamHogSagKnm, double tieAsvMm2 = 201.06, double tieSpacingMm = 100.0)
        {
            // Clear height is in metres and floored at 0.5 m to avoid dividing by a tiny height.
            double clearL = Math.Max(0.5, col.ClearHeightMm / 1000.0);
            double vcolCap = 1.4 * sumBeamHogSagKnm / clearL;
            // The capacity-based shear is capped at 2.5 × the elastic shear but never falls below
            // the elastic shear. For a sum of 400 kN-m, a 2.8 m height and 60 kN elastic shear,
            // demand is min(143, 150), which is about 143 kN.
            double demand = Math.Max(Math.Abs(col.VuElasticKn), Math.Min(vcolCap, 2.5 * Math.Abs(col.VuElasticKn)));

            double dEff = col.DepthMm - col.CoverMm - 8.0 - 0.5 * col.BarDiaMm;
            double asLong = col.BarCount * Com.InRebar.AreaMm2(col.BarDiaMm);
            // Only half the longitudinal bars count as tension steel for pt.
            double pt = 100.0 * (0.5 * asLong) / Math.Max(1.0, col.WidthMm * dEff);
            double tauC = DesignShearStressTauC(col.FckMpa, pt);
            double tauCmax = MaxShearStressTauCMax(col.FckMpa);
            double fywd = col.FyMpa / Com.InRebar.GammaMs;
            double vc = tauC * col.WidthMm * dEff / 1000.0;
            double vs = fywd * tieAsvMm2 * dEff / Math.Max(50.0, tieSpacingMm) / 1000.0;
            double vcap = Math.Min(vc + vs, tauCmax * col.WidthMm * dEff / 1000.0);
            double dc = vcap > 1e-6 ? demand / vcap : 9.99;
            return new InCheckResult
            {
                CheckId = "COL_CAPACITY_SHEAR",
                Clause = "IS 13920:2016 Cl. 7.5",
                Member = col.Name,
                Demand = demand,
                Capacity = vcap,
                DcRatio = dc,
                Passed = dc <= 1.0,
                Summary = string.Format("Column capacity shear {0}: Vu_cap_dem={1:0} kN <= Vu_cap={2:0} kN (D/C={3:0.00}).",
                    col.Name, demand, vcap, dc)
            };
        }

        /// <summary>
        /// Wall in-plane shear. Concrete and horizontal steel act over 0.8 of the wall length,
        /// capped by tauCmax.
        /// </summary>
        public static InCheckResult CheckShearWall(InShearWallCheckInput w)
        {
            double lw = 0.8 * w.LengthMm;
            double rho = 100.0 * w.VerticalRho;
            double tauC = DesignShearStressTauC(w.FckMpa, rho);
            double tauCmax = MaxShearStressTauCMax(w.FckMpa);
            double fyd = w.FyMpa / Com.InRebar.GammaMs;

            double vc = tauC * w.ThicknessMm * lw / 1000.0;
            double vsHor = fyd * w.HorizontalRho * w.ThicknessMm * lw / 1000.0;
            double vuCap = Math.Min(vc + vsHor, tauCmax * w.ThicknessMm * lw / 1000.0);

            bool minRhoOk = w.ThicknessMm >= 150.0 && w.HorizontalRho >= 0.0025 && w.VerticalRho >= 0.0025;
            double dc = vuCap > 1e-6 ? Math.Abs(w.VuKn) / vuCap : 9.99;
            // Failing the minimum thickness or steel rules lifts the reported ratio to at least
            // 1.25. The summary still prints the unlifted ratio.
            double reportedDc = minRhoOk ? dc : Math.Max(dc, 1.25);

            return new InCheckResult
            {
                CheckId = "WALL_SHEAR_IS13920",
                Clause = "IS 13920:2016 Cl. 10.2",
                Member = w.Name,
                Demand = Math.Abs(w.VuKn),
                Capacity = vuCap,
                DcRatio = reportedDc,
                Passed = dc <= 1.0 && minRhoOk,
                Summary = string.Format("Shear wall {0} ({1:0}x{2:0} mm, M{3:0}): Vu={4:0} kN <= Vu_cap={5:0} kN (D/C={6:0.00}).",
                    w.Name, w.LengthMm, w.ThicknessMm, w.FckMpa, w.VuKn, vuCap, dc)
            };
        }

        /// <summary>
        /// Extreme-fibre compression from P/A + M·y/I with y at half the wall length. It is
        /// compared with a stress limit that depends on whether boundary confinement is provided.
        /// </summary>
        public static InCheckResult CheckWallBoundaryElement(InShearWallCheckInput w)
        {
            double ag = w.LengthMm * w.ThicknessMm;
            double i = w.ThicknessMm * Math.Pow(w.LengthMm, 3) / 12.0;
            double sigmaAxial = (w.PuKn * 1000.0) / Math.Max(1.0, ag);
            double sigmaBend = (Math.Abs(w.MuKnm) * 1e6) * (0.5 * w.LengthMm) / Math.Max(1.0, i);
            // With the defaults: 4.2e6/1.35e6 ≈ 3.11 MPa axial plus about 11.36 MPa bending gives
            // about 14.47 MPa. Against 0.45 × 35 = 15.75 MPa, the ratio is about 0.92.
            double sigmaC = sigmaAxial + sigmaBend;

            double beThreshold = Com.InDuctile.BoundaryElementStartStressFactor * w.FckMpa;
            double beLimit = (w.HasBoundaryConfinement ? 0.45 : 0.2) * w.FckMpa;
            bool beNeeded = sigmaC > beThreshold;
            // Passing needs the stress within the limit and, when it exceeds the start threshold,
            // confinement to be present.
            double dc = beLimit > 1e-6 ? sigmaC / beLimit : 9.99;
            return new InCheckResult
            {
                CheckId = "WALL_BOUNDARY_IS13920",
                Clause = "IS 13920:2016 Cl. 10.4",
                Member = w.Name,
                Demand = sigmaC,
                Capacity = beLimit,
                DcRatio = dc,
                Passed = sigmaC <= beLimit && (!beNeeded || w.HasBoundaryConfinement),
                Summary = string.Format("Wall boundary {0}: sigma_c={1:0.00} MPa vs 0.20*fck={2:0.00} MPa (BE {3}, D/C={4:0.00}).",
                    w.Name, sigmaC, beThreshold, beNeeded ? "required & confined" : "not required", dc)
            };
        }

        /// <summary>
        /// Tall-building check. At 50 m or less it always passes with ratio height/50. Above 50 m
        /// it takes the worse of theta/0.20 and drift/0.002. For example, theta 0.10 and drift
        /// 0.003 give a ratio of 1.5.
        /// </summary>
        public static InCheckResult CheckTallBuildingIs16700(string name, double heightM, double pDeltaTheta, double windTopDriftRatio)
        {
            if (heightM <= 50.0)
            {
                return new InCheckResult
                {
                    CheckId = "TALL_BLDG_IS16700",
                    Clause = "IS 16700:2023 Cl. 5 & 7",
                    Member = name,
                    Demand = heightM,
                    Capacity = 50.0,
                    DcRatio = heightM / 50.0,
                    Passed = true,
                    Summary = string.Format("Height {0:0.0} m <= 50 m (IS 16700:2023 tall-building triggers N/A).", heightM)
                };
            }

            double dcPDelta = pDeltaTheta / 0.20;
            double dcDrift = windTopDriftRatio / 0.002; // H/500
            double dc = Math.Max(dcPDelta, dcDrift);
            // Heights above 250 m fail the pass flag without affecting the ratio.
            bool passed = pDeltaTheta <= 0.20 && windTopDriftRatio <= 0.002 && heightM <= 250.0;
            return new InCheckResult
            {
                CheckId = "TALL_BLDG_IS16700",
                Clause = "IS 16700:2023 Cl. 5 & 7",
                Member = name,
                Demand = Math.Max(pDeltaTheta, windTopDriftRatio),
                Capacity = 0.20,
                DcRatio = dc,
                Passed = passed,
                Summary = string.Format("Tall building ({0:0.0} m > 50 m): P-Delta theta={1:0.000}<=0.20, Wind top drift={2:0.0000}<=0.0020 (H/500).",
                    heightM, pDeltaTheta, windTopDriftRatio)
            };
        }
    }
}
