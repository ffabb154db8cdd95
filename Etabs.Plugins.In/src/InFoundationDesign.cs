/*
 * Sizes a foundation under every base support of an analyzed ETABS model and reports pass or fail
 * for each support. Run reads the user inputs and switches the model to kN-m units only long
 * enough to optionally run the analysis and read the joint reaction table, then restores the
 * original units. ReadSupportReactions folds the table rows into one envelope per joint. Each
 * envelope goes to DesignPileCap or DesignShallowFooting, which step up depth in fixed increments
 * until the punching and one-way shear ratios fit, and each returns a DesignRow. The rows then
 * feed a summary, a sorted result table, named result values and an optional JSON file in the
 * output folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Sdk;
using ETABSv1;
using Etabs.Plugins.In;

public class InFoundationDesign : IControl
{
    /// <summary>
    /// Envelope of one joint's reactions across all table rows, filled by ReadSupportReactions.
    /// Forces are in kN, moments in kN·m and coordinates in m. Moments are stored as magnitudes and
    /// come from the same row that set the matching peak force.
    /// </summary>
    private sealed class SupportReaction
    {
        public string JointId;
        public double Xm, Ym;
        public double ColC1Mm, ColC2Mm;
        public double MaxSlsFzKn; // Service loads (for SBC bearing check)
        public double MaxSeisSlsFzKn; // Seismic service loads (for seismic bearing check)
        public double MinSlsFzKn; // Service uplift
        public double MaxUlsFzKn; // Factored compression
        public double MaxUlsMxKnM, MaxUlsMyKnM;
        public double MaxSlsMxKnM, MaxSlsMyKnM;
        public double DeadLiveFzKn, DeadLiveMxKnM, DeadLiveMyKnM; // Dead + live cases (service load without a service combo)
        public string GoverningCombo;
    }

    /// <summary>
    /// One designed support. Plan sizes are in m, and overall depth H and effective depth D are in
    /// mm. A ratio above 1.0 means demand exceeds capacity, and PileCount is 0 for shallow
    /// footings.
    /// </summary>
    private sealed class DesignRow
    {
        public string JointId;
        public string Mark;
        public string KindLabel;
        public double PSlsKn;
        public double PUlsKn;
        public double Bm, Lm, Hmm, Dmm;
        public int PileCount;
        public double PileSpacingMm;
        public double BearingOrPileRatio;
        public double OneWayShearRatio;
        public double PunchShearRatio;
        public string RebarCallout;
        public bool Pass;
    }

    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;

        try
        {
            cSapModel sap = ctx.Etabs.SapModel;

            // Save original units since we will set to kN, m, C
            eUnits origUnits = sap.GetPresentUnits();
            // Every force and length read below depends on these units. The finally block restores
            // the caller's units even if the analysis or the read throws.
            sap.SetPresentUnits(eUnits.kN_m_C);

            // 1. Inputs
            string fndType = ctx.GetText("FoundationType", "Isolated Footing (IS 456)");
            string soilTypeRaw = ctx.GetText("SoilType", "Type II - Medium Soil");
            InSoilType soil = InSeismic.ParseSoil(soilTypeRaw);
            bool isLiq = ctx.GetBool("IsLiquefiable", false);
            // Inputs are clamped only from below, with no upper limit. For example, an SBC of 25
            // becomes 40 kN/m2 and Fe 250 becomes 415.
            double sbcKpa = Math.Max(40.0, ctx.GetNumber("SbcKpa", 200.0));
            double fckMpa = Math.Max(20.0, ctx.GetNumber("FckMpa", 30.0));
            double fyMpa = Math.Max(415.0, ctx.GetNumber("FyMpa", 500.0));
            InExposureClass exposure = InConcrete.ParseExposure(ctx.GetText("ExposureClass", "Severe"));

            // Pile cap inputs
            double pileDiaMm = Math.Max(300.0, ctx.GetNumber("PileDiaMm", 600.0));
            double pileSafeCompKn = Math.Max(150.0, ctx.GetNumber("PileSafeCompKn", 1200.0));
            double pileSafeUpliftKn = Math.Max(0.0, ctx.GetNumber("PileSafeUpliftKn", 250.0));
            bool endBearingOnRock = ctx.GetBool("EndBearingOnRock", false);

            // The type is chosen by case-insensitive substring. A pile cap takes precedence over
            // every other kind, and among the shallow kinds raft, combined and strap are tested in
            // that order. Text matching none of them designs isolated footings.
            bool isPileCap = fndType.IndexOf("Pile", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isRaft = fndType.IndexOf("Raft", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isCombined = fndType.IndexOf("Combined", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isStrap = fndType.IndexOf("Strap", StringComparison.OrdinalIgnoreCase) >= 0;

            // This multiplier scales the SBC for the seismic bearing check, and in pile caps it
            // scales the pile capacity under seismic service load.
            double seisMult = InFoundation.SbcSeismicMultiplier(soil, isLiq);
            double sbcSeisKpa = sbcKpa * seisMult;

            int cvrNom = InConcrete.NominalCoverMm(exposure, isPileCap ? InMemberType.PileCap : InMemberType.Footing);
            double minPileSpacing = InFoundation.MinPileSpacingMm(pileDiaMm, endBearingOnRock);

            // 2. Load support joint reactions
            List<SupportReaction> supports;
            try
            {
                // When the model is locked, the analysis is skipped and whatever reactions ETABS
                // already holds are read.
                if (ctx.GetBool("RunAnalysisIfNeeded", true) && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                supports = ReadSupportReactions(ctx, sap);
            }
            finally
            {
                sap.SetPresentUnits(origUnits);
            }

            // An empty list means the table was missing, empty or unreadable, because
            // ReadSupportReactions swallows its own errors.
            if (supports.Count == 0)
            {
                return ControlResult.Failed("No base support reactions found in ETABS. Ensure the model is analyzed with support restraints at base.");
            }

            // 3. Design each support
            var rows = new List<DesignRow>();
            int mark = 0;

            foreach (var r in supports)
            {
                mark++;
                // A missing load is inferred from the other with a factor of 1.5. ULS 900 kN alone
                // gives SLS 600 kN, and SLS 600 kN alone gives ULS 900 kN. With neither present
                // both stay 0, and seismic SLS falls back to plain SLS.
                double pSls = r.MaxSlsFzKn > 0.0 ? r.MaxSlsFzKn : r.MaxUlsFzKn / 1.5;
                double pSeisSls = r.MaxSeisSlsFzKn > 0.0 ? r.MaxSeisSlsFzKn : pSls;
                double pUls = r.MaxUlsFzKn > 0.0 ? r.MaxUlsFzKn : pSls * 1.5;

                // ReadSupportReactions always sets 450 mm, so these fallbacks only catch zero or
                // negative sizes.
                double c1Mm = r.ColC1Mm > 0.0 ? r.ColC1Mm : 450.0;
                double c2Mm = r.ColC2Mm > 0.0 ? r.ColC2Mm : 450.0;

                DesignRow row;
                if (isPileCap)
                {
                    row = DesignPileCap(r, mark, pSls, pSeisSls, pUls, c1Mm, c2Mm, fckMpa, fyMpa, cvrNom,
                        pileDiaMm, pileSafeCompKn, pileSafeUpliftKn, minPileSpacing, seisMult);
                }
                else
                {
                    string fndKind = isRaft ? "Raft Zone" : (isCombined ? "Combined" : (isStrap ? "Strap" : "Isolated"));
                    row = DesignShallowFooting(r, mark, fndKind, pSls, pSeisSls, pUls, c1Mm, c2Mm, fckMpa, fyMpa, cvrNom,
                        sbcKpa, sbcSeisKpa);
                }

                rows.Add(row);
            }

            // Write handoff JSON
            string handoffPath = "";
            // The JSON file is optional. A write failure only logs a warning and clears the path,
            // so the summary leaves it out.
            if (!string.IsNullOrWhiteSpace(ctx.OutputFolder))
            {
                try
                {
                    if (!Directory.Exists(ctx.OutputFolder)) Directory.CreateDirectory(ctx.OutputFolder);
                    handoffPath = Path.Combine(ctx.OutputFolder, "safe-in-handoff.json");
                    WriteSafeHandoffJson(handoffPath, fndType, soilTypeRaw, sbcKpa, sbcSeisKpa, fckMpa, fyMpa, cvrNom, isPileCap, pileDiaMm, minPileSpacing, pileSafeCompKn, supports, rows);
                }
                catch (Exception ex)
                {
                    ctx.Log("SAFE handoff warning: " + ex.Message);
                    handoffPath = "";
                }
            }

            int failCount = rows.Count(x => !x.Pass);
            // Utilization is the largest of the three ratios over all rows. There is one row per
            // support and supports is non-empty here, so Max has input.
            double maxUtil = rows.Max(x => Math.Max(x.BearingOrPileRatio, Math.Max(x.OneWayShearRatio, x.PunchShearRatio)));
            int totalPilesCount = rows.Sum(x => x.PileCount);

            bool ok = failCount == 0;
            string summaryMsg = string.Format(inv, "India Foundation Design {0} ({1}, IS 456/IS 2911/IS 1893): {2} supports checked, {3} failed, max util = {4:0.00}{5}",
                ok ? "PASS" : "FAIL", fndType, rows.Count, failCount, maxUtil, isPileCap ? string.Format(inv, ", total piles = {0}", totalPilesCount) : "");

            var res = ok ? ControlResult.Ok(summaryMsg) : ControlResult.Failed(summaryMsg);
            res.AddMessage(string.Format(inv, "SBC (Service) = {0:0.0} kN/m2 | IS 1893 Table 1 Seismic Multiplier = {1:0.00}x -> {2:0.0} kN/m2 | Concrete M{3:0}, Steel Fe {4:0}, Cover {5} mm.",
                sbcKpa, seisMult, sbcSeisKpa, fckMpa, fyMpa, cvrNom));
            
            if (isPileCap)
            {
                res.AddMessage(string.Format(inv, "Pile Cap (IS 2911): Dp = {0:0} mm | Min Spacing = {1:0} mm ({2}) | Safe Cap = {3:0} kN | Total Piles = {4}.",
                    pileDiaMm, minPileSpacing, endBearingOnRock ? "2.5Dp Rock" : "3.0Dp Friction", pileSafeCompKn, totalPilesCount));
            }
            
            if (!string.IsNullOrEmpty(handoffPath))
            {
                res.AddMessage("SAFE Handoff JSON: " + handoffPath);
            }

            // Results Table
            var tbl = new ResultTable("Indian Foundation & Pile Cap Schedule (IS 456 / IS 2911)",
                new[]
                {
                    "Mark", "Joint", "Size (B x L x H)", "P_sls (kN)", "P_uls (kN)", "Brg/Pile", "1-Way V", "Punch V", "Rebar", "Status"
                });

            // Failing rows come first because false sorts before true, and within each group the
            // heaviest ULS load comes first.
            foreach (var x in rows.OrderBy(r => r.Pass).ThenByDescending(r => r.PUlsKn))
            {
                string sizeStr = string.Format(inv, "{0:0.00}x{1:0.00}m x {2:0}mm{3}", x.Bm, x.Lm, x.Hmm,
                    x.PileCount > 0 ? string.Format(inv, " ({0}P)", x.PileCount) : "");
                
                tbl.AddRow(new object[]
                {
                    x.Mark,
                    x.JointId,
                    sizeStr,
                    x.PSlsKn.ToString("0.0", inv),
                    x.PUlsKn.ToString("0.0", inv),
                    x.BearingOrPileRatio.ToString("0.00", inv),
                    x.OneWayShearRatio.ToString("0.00", inv),
                    x.PunchShearRatio.ToString("0.00", inv),
                    x.RebarCallout,
                    x.Pass ? "PASS" : "FAIL"
                });
            }

            res.AddTable(tbl);
            
            // Results are stored under these keys, with SBC rounded to one decimal place and
            // utilization to three.
            res.Set("inFoundationType", fndType);
            res.Set("inFoundationSbcKpa", Math.Round(sbcKpa, 1));
            res.Set("inFoundationCount", rows.Count);
            res.Set("inFoundationTotalPiles", totalPilesCount);
            res.Set("inFoundationMaxUtil", Math.Round(maxUtil, 3));
            res.Set("inFoundationPass", ok);
            res.Set("inFoundationFailCount", failCount);
            res.Set("Status", ok ? "pass" : "fail");

            return res;
        }
        catch (Exception ex)
        {
            // Any exception, including one from an ETABS call, becomes a failed result carrying
            // its message instead of propagating.
            return ControlResult.Failed("in.foundationdesign error: " + ex.Message);
        }
    }

    // --- DESIGNERS ---

    private DesignRow DesignShallowFooting(SupportReaction r, int idx, string kind, double pSls, double pSeisSls, double pUls, double c1Mm, double c2Mm, double fck, double fy, int cvr, double sbcKpa, double sbcSeisKpa)
    {
        // Designs a square footing. The area comes from service and seismic bearing on 1.1 times
        // the load and is widened once if moment pressure exceeds SBC. Effective depth then grows
        // until both shear ratios are at most 0.95 or twelve steps run out, and bottom bars are
        // sized per metre width.
        var inv = CultureInfo.InvariantCulture;

        // Bearing area check
        double areaServiceReq = 1.1 * pSls / sbcKpa;
        double areaSeisReq = 1.1 * pSeisSls / sbcSeisKpa;
        double requiredArea = Math.Max(areaServiceReq, areaSeisReq);
        
        // For example, pSls 1000 kN at SBC 200 needs 5.5 m2. Its square root, 2.345, rounds up to
        // the next 0.1 m, giving a 2.4 m square. A side is never below 1.0 m.
        double side = Math.Max(1.0, Math.Ceiling(Math.Sqrt(requiredArea) * 10.0) / 10.0);
        double BL = side;

        // Check eccentricity (M / P / Z) conservatively using SLS moments
        double Msls = Math.Sqrt(r.MaxSlsMxKnM * r.MaxSlsMxKnM + r.MaxSlsMyKnM * r.MaxSlsMyKnM);
        double qMax = 1.1 * pSls / (side * BL) + 6.0 * Msls / (side * BL * BL);
        
        if (qMax > sbcKpa)
        {
            // One enlargement scales the side by the square root of the overstress, rounded up to
            // 0.1 m. With qMax 250 against SBC 200, 2.4 × 1.118 = 2.68 becomes 2.7 m. Pressure is
            // recomputed but not enlarged a second time.
            side = Math.Ceiling(side * Math.Sqrt(qMax / sbcKpa) * 10.0) / 10.0;
            BL = side;
            qMax = 1.1 * pSls / (side * BL) + 6.0 * Msls / (side * BL * BL);
        }

        // Net ULS pressure carries no moment term. The cantilever is measured from the c1 face
        // only and is at least 0.2 m.
        double qUlsNetKpa = pUls / (side * BL);
        double cantilever = Math.Max(0.2, (side - c1Mm / 1000.0) / 2.0);
        double maxMomentM = 0.5 * qUlsNetKpa * cantilever * cantilever;

        double betaC = Math.Min(c1Mm, c2Mm) / Math.Max(c1Mm, c2Mm);
        double tPerm = InConcrete.PermissiblePunchingStressMpa(fck, betaC);

        // Depth iteration: 12 iterations in 50mm increments
        double d = Math.Max(300.0, Math.Sqrt(maxMomentM * 1e6 / (0.133 * fck * 1000.0)) * 1.25);
        d = Math.Ceiling(d / 25.0) * 25.0;
        
        // 9.9 is only a placeholder, since the first loop pass always overwrites both ratios.
        double ratioPunch = 9.9;
        double ratioOneWay = 9.9;
        // One-way shear is compared with a fixed 0.36 N/mm2, independent of steel ratio and
        // concrete grade.
        double tauCAllow = 0.36;

        for (int i = 0; i < 12; i++)
        {
            // Punching check
            double perimeter = 2.0 * ((c1Mm + d) + (c2Mm + d));
            // The critical perimeter lies d/2 from each column face, so the area inside it is (c1
            // + d)(c2 + d). The soil pressure on that area is deducted from the column load, and
            // the result is floored at zero.
            double punchArea = ((c1Mm + d) / 1000.0) * ((c2Mm + d) / 1000.0);
            double vuPunch = Math.Max(0.0, pUls - qUlsNetKpa * punchArea); // kN
            double punchShear = vuPunch * 1000.0 / (perimeter * d); // N/mm2
            ratioPunch = punchShear / tPerm;

            // One-way shear check
            double shearArm = Math.Max(0.0, cantilever - d / 1000.0);
            // Shear is taken at d from the face. A 1.0 m cantilever with d = 400 mm gives a 0.6 m
            // arm. Once d reaches the cantilever, the arm and the ratio drop to 0.
            double Vu = qUlsNetKpa * shearArm; // Vu kN per meter width
            double vu = Vu * 1000.0 / (1000.0 * d); // N/mm2
            
            ratioOneWay = vu / tauCAllow;

            // The loop stops at the first depth with both ratios at most 0.95. If none is found,
            // the last computed ratios stand.
            if (ratioPunch <= 0.95 && ratioOneWay <= 0.95)
                break;

            d += 50.0;
        }

        // Overall depth
        double dOverall = Math.Ceiling((d + cvr + 16.0) / 50.0) * 50.0;

        // Reinforcement
        double areaReqStart = maxMomentM * 1e6 / (0.87 * fy * 0.9 * d);
        double areaMin = 1.20 * dOverall; // 0.12% bD
        double areaNeed = Math.Max(areaReqStart, areaMin);

        // Bars switch to 16 mm above 1200 mm2/m. Spacing is bar area × 1000 / need, rounded down
        // to 25 mm and held within 100–200 mm. A 12 mm bar (113 mm2) against 600 mm2/m gives 188,
        // so 175.
        int barDia = areaNeed > 1200.0 ? 16 : 12;
        double barA = InRebar.AreaMm2(barDia);
        int spacing = (int)(Math.Floor(barA * 1000.0 / areaNeed / 25.0) * 25.0);
        spacing = Math.Max(100, Math.Min(200, spacing));

        // Bearing check (service and seismic). With the resultant outside the middle third the
        // base lifts and the contact triangle carries 2P/(3B(L/2 - e)).
        double ecc = pSls > 0.0 ? Msls / (1.1 * pSls) : 0.0;
        if (ecc > BL / 6.0) qMax = ecc < BL / 2.0 ? 2.0 * 1.1 * pSls / (3.0 * side * (BL / 2.0 - ecc)) : double.PositiveInfinity;
        // The seismic bearing ratio uses uniform pressure only.
        double ratioBearing = Math.Max(qMax / sbcKpa, 1.1 * pSeisSls / (side * BL) / sbcSeisKpa);

        // Bearing may exceed its limit by 5%; the shear ratios may not. The bars at the held
        // spacing must supply the steel needed.
        bool pass = ratioBearing <= 1.05 && ratioPunch <= 1.0 && ratioOneWay <= 1.0 && barA * 1000.0 / spacing >= areaNeed;

        // Bm and Lm are always equal, and the callout gives the same bar and spacing in both
        // directions.
        return new DesignRow
        {
            JointId = r.JointId,
            Mark = "F" + idx.ToString(inv),
            KindLabel = kind,
            PSlsKn = pSls,
            PUlsKn = pUls,
            Bm = side,
            Lm = BL,
            Hmm = dOverall,
            Dmm = d,
            PileCount = 0,
            PileSpacingMm = 0.0,
            BearingOrPileRatio = ratioBearing,
            OneWayShearRatio = ratioOneWay,
            PunchShearRatio = ratioPunch,
            RebarCallout = string.Format(inv, "T{0}@{1} {2} {3}", barDia, spacing, "c/c", "B/W"),
            Pass = pass
        };
    }

    private DesignRow DesignPileCap(SupportReaction r, int idx, double pSls, double pSeisSls, double pUls, double c1Mm, double c2Mm, double fck, double fy, int cvr, double pileDiaMm, double pileSafeCompKn, double pileSafeUpliftKn, double minSpacingMm, double seisMult)
    {
        // Picks a pile count from service and seismic loads and lays out a cap for it. The cap is
        // deepened until punching and one-way shear fit, then bottom bars are sized. The first
        // ratio here is pile group demand, raised to the uplift ratio when the joint sees net
        // service tension.
        var inv = CultureInfo.InvariantCulture;

        // Piles count based on SLS compression
        double rawCount = Math.Max(1.1 * pSls / pileSafeCompKn, 1.1 * pSeisSls / (pileSafeCompKn * seisMult));
        int[] validCounts = { 2, 3, 4, 5, 6, 9, 12, 16 };
        int pc = validCounts.FirstOrDefault(n => n >= Math.Ceiling(rawCount));
        if (pc == 0) pc = (int)Math.Ceiling(rawCount);

        // Cap plan dimensions based on configuration
        double S = minSpacingMm / 1000.0;
        // Overhang from the outer pile centre to the cap edge is half the pile diameter plus 150
        // mm, e.g. 0.45 m for a 600 mm pile.
        double overhang = (pileDiaMm / 2.0 + 150.0) / 1000.0;
        double B_total, L_total;

        // The plan follows the count: 2 piles in a line, 3 in a triangle (0.866 is the row height
        // per unit spacing), 4 in a 2×2 square and 5–6 in a 2×3 grid. Seven or more use a square
        // grid of ceil(√n) per side, so 12 piles get a 4×4 footprint. Four piles at S 1.8 m with
        // 0.45 m overhang give a 2.7 m square.
        if (pc == 2)
        {
            B_total = 2.0 * overhang; // Along transverse
            L_total = S + 2.0 * overhang; // Along longitudinal
        }
        else if (pc == 3)
        {
            B_total = S * 0.866 + 2.0 * overhang;
            L_total = S + 2.0 * overhang;
        }
        else if (pc <= 4)
        {
            B_total = S + 2.0 * overhang;
            L_total = S + 2.0 * overhang;
        }
        else if (pc <= 6)
        {
            B_total = S + 2.0 * overhang;
            L_total = 2.0 * S + 2.0 * overhang;
        }
        else
        {
            // Square grid
            B_total = (Math.Ceiling(Math.Sqrt(pc)) - 1.0) * S + 2.0 * overhang;
            L_total = B_total;
        }

        // Both plan dimensions round up to the next 0.05 m.
        B_total = Math.Ceiling(B_total * 20.0) / 20.0;
        L_total = Math.Ceiling(L_total * 20.0) / 20.0;

        // Starting effective depth
        double d = Math.Max(600.0, 1.5 * pileDiaMm);
        double betaC = Math.Min(c1Mm, c2Mm) / Math.Max(c1Mm, c2Mm);
        double tPerm = InConcrete.PermissiblePunchingStressMpa(fck, betaC);

        double ratioPunch = 9.9;
        double ratioOneWay = 9.9;

        // Each pile takes an equal share of the ULS load. The moment treats half the piles as
        // acting at the distance from the outer pile centre to the column face, taken as at least
        // 0.25 m.
        double pUnit = pUls / pc;
        double oneWayMoment = (pc / 2.0) * pUnit * Math.Max(0.25, (L_total / 2.0) - overhang - c1Mm / 2000.0);

        for (int i = 0; i < 12; i++)
        {
            // Punching check at column face
            double perimeter = 2.0 * ((c1Mm + d) + (c2Mm + d));
            // Column punching uses the full ULS load with no pile reactions deducted.
            double punchLoadKn = pUls * 1000.0;
            double tPunch = punchLoadKn / (perimeter * d);
            
            // Punching around a single pile
            double pileCylinderCirc = Math.PI * (pileDiaMm + d);
            double tShearPile = pUnit * 1000.0 / (pileCylinderCirc * d);
            ratioPunch = Math.Max(tPunch / tPerm, tShearPile / (0.25 * Math.Sqrt(fck)));

            // Cap one-way shear from half the piles
            double vuOneWayKn = (pc / 2.0) * pUnit;
            // Half the pile loads cross the full cap width B, checked against a fixed 0.48 N/mm2.
            double tauV = vuOneWayKn * 1000.0 / (B_total * 1000.0 * d);
            
            ratioOneWay = tauV / 0.48;

            if (ratioPunch <= 0.95 && ratioOneWay <= 0.95)
                break;

            d += 50.0;
        }

        // Cover plus 75 mm is added to d, then rounded up to 50 mm.
        double dOverall = Math.Ceiling((d + cvr + 75.0) / 50.0) * 50.0;

        // Reinforcement (parallel to L_total, along pile centers)
        double areaReqStart = oneWayMoment * 1e6 / B_total / (0.87 * fy * 0.88 * d); // mm2 per m width
        double areaMin = 1.20 * dOverall;
        double areaNeed = Math.Max(areaReqStart, areaMin);

        int barDia = areaNeed > 1800.0 ? 20 : 16;
        double barA = InRebar.AreaMm2(barDia);
        int spacing = (int)(Math.Floor(barA * 1000.0 / areaNeed / 25.0) * 25.0);
        spacing = Math.Max(100, Math.Min(175, spacing));

        // Pile capacity check
        double ratioBearing = (1.1 * pSls) / (pc * pileSafeCompKn);
        // Uplift check if support is in net tension
        if (r.MinSlsFzKn < 0.0)
        {
            // The most negative service Fz is checked against the group uplift capacity. A zero
            // uplift capacity makes this ratio infinite, so the row fails.
            double upliftRatio = Math.Abs(r.MinSlsFzKn) / (pc * pileSafeUpliftKn);
            if (upliftRatio > ratioBearing)
                ratioBearing = upliftRatio;
        }

        // Unlike shallow footings, pile demand has no 5% tolerance.
        bool pass = ratioBearing <= 1.0 && ratioPunch <= 1.0 && ratioOneWay <= 1.0 && barA * 1000.0 / spacing >= areaNeed;

        return new DesignRow
        {
            JointId = r.JointId,
            Mark = "PC" + idx.ToString(inv),
            KindLabel = string.Format(inv, "{0}-Pile Cap", pc),
            PSlsKn = pSls,
            PUlsKn = pUls,
            Bm = B_total,
            Lm = L_total,
            Hmm = dOverall,
            Dmm = d,
            PileCount = pc,
            PileSpacingMm = minSpacingMm,
            BearingOrPileRatio = ratioBearing,
            OneWayShearRatio = ratioOneWay,
            PunchShearRatio = ratioPunch,
            RebarCallout = string.Format(inv, "T{0}@{1} {2} {3} BOT", barDia, spacing, "c/c", "B/W"),
            Pass = pass
        };
    }

    // --- REACTIONS AND JSON HANDOFF ---

    private List<SupportReaction> ReadSupportReactions(ControlContext ctx, cSapModel sap)
    {
        // Builds one envelope per joint from the joint reaction table, read in the units Run set,
        // and matches joint names case-insensitively. An exception anywhere stops reading and
        // returns whatever was gathered up to that point.
        var inv = CultureInfo.InvariantCulture;
        var map = new Dictionary<string, SupportReaction>(StringComparer.OrdinalIgnoreCase);

        try
        {
            Table tbl = ctx.Etabs.GetTable("Joint Reactions");
            if (tbl != null && tbl.RowCount > 0)
            {
                for (int i = 0; i < tbl.RowCount; i++)
                {
                    // Column names are tried in order, and the first present, non-blank one wins.
                    // Rows without a joint name are skipped.
                    string uniqueName = GetFirstText(tbl, i, "UniqueName", "Joint", "Label");
                    if (string.IsNullOrWhiteSpace(uniqueName)) continue;

                    string combo = GetFirstText(tbl, i, "OutputCase", "LoadCase", "Case", "Combo");
                    double fz = GetFirstNum(tbl, i, "FZ", "Fz");
                    // Moments are kept as magnitudes, so their signs are lost.
                    double mx = Math.Abs(GetFirstNum(tbl, i, "MX", "Mx"));
                    double my = Math.Abs(GetFirstNum(tbl, i, "MY", "My"));

                    SupportReaction sr;
                    if (!map.TryGetValue(uniqueName, out sr))
                    {
                        // MinSlsFzKn starts at double.MaxValue so the first service row replaces
                        // it. Joints with no service rows are reset to 0 afterwards.
                        sr = new SupportReaction
                        {
                            JointId = uniqueName,
                            ColC1Mm = 450.0,
                            ColC2Mm = 450.0,
                            MinSlsFzKn = double.MaxValue
                        };
                        // Get joint coordinates
                        double xc = 0, yc = 0, zc = 0;
                        // A failed coordinate lookup leaves the joint at the origin.
                        try { sap.PointObj.GetCoordCartesian(uniqueName, ref xc, ref yc, ref zc, "Global"); } catch { }
                        sr.Xm = xc;
                        sr.Ym = yc;
                        map[uniqueName] = sr;
                    }

                    // Upper-casing makes every test case-insensitive. "Sls-EQx" is a seismic
                    // service row, "ULS1" is ultimate, and "Dead" is both service and part of the
                    // dead-plus-live sum.
                    string cu = (combo ?? "").ToUpperInvariant();
                    // Service rows are those whose case name contains SLS or SERV, or is exactly
                    // DEAD or DL. Every other row counts as ultimate. The seismic/wind test only
                    // splits service rows. The DEAD/DL and LIVE/LL cases are also summed, and that
                    // sum is a service load too.
                    bool isDead = cu == "DEAD" || cu == "DL";
                    bool isSLS = cu.Contains("SLS") || cu.Contains("SERV") || isDead;
                    bool isSeis = cu.Contains("EQ") || cu.Contains("RS") || cu.Contains("SPEC") || cu.Contains("WL") || cu.Contains("WIND");
                    // LIVE and LL are not service names, so besides joining the sum they are also
                    // compared against the ultimate peak.
                    if (isDead || cu == "LIVE" || cu == "LL") { sr.DeadLiveFzKn += fz; sr.DeadLiveMxKnM += mx; sr.DeadLiveMyKnM += my; }

                    if (isSLS)
                    {
                        if (isSeis)
                        {
                            if (fz > sr.MaxSeisSlsFzKn) sr.MaxSeisSlsFzKn = fz;
                        }
                        else
                        {
                            if (fz > sr.MaxSlsFzKn)
                            {
                                sr.MaxSlsFzKn = fz;
                                sr.MaxSlsMxKnM = mx;
                                sr.MaxSlsMyKnM = my;
                            }
                        }

                        // The minimum covers seismic and non-seismic service rows alike and feeds
                        // the pile uplift check.
                        if (fz < sr.MinSlsFzKn) sr.MinSlsFzKn = fz;
                    }
                    else
                    {
                        if (fz > sr.MaxUlsFzKn)
                        {
                            sr.MaxUlsFzKn = fz;
                            sr.MaxUlsMxKnM = mx;
                            sr.MaxUlsMyKnM = my;
                            sr.GoverningCombo = combo;
                        }
                    }
                }
            }
        }
        catch { }

        foreach (var sr in map.Values)
        {
            // The dead-plus-live sum replaces the service peak, with its summed moments, when it
            // is larger. For example, DEAD 400 plus LIVE 150 gives 550 kN, which beats an SLS peak
            // of 520.
            if (sr.MinSlsFzKn == double.MaxValue) sr.MinSlsFzKn = 0.0;
            if (sr.DeadLiveFzKn > sr.MaxSlsFzKn) { sr.MaxSlsFzKn = sr.DeadLiveFzKn; sr.MaxSlsMxKnM = sr.DeadLiveMxKnM; sr.MaxSlsMyKnM = sr.DeadLiveMyKnM; }
        }

        // Heaviest supports come first, which fixes the order of the F or PC mark numbers assigned
        // in Run.
        return map.Values.OrderByDescending(x => Math.Max(x.MaxUlsFzKn, x.MaxSlsFzKn)).ToList();
    }

    private void WriteSafeHandoffJson(string path, string fndType, string soil, double sbc, double sbcSeis, double fck, double fy, int cvr, bool isPileCap, double pileDia, double pileSp, double pileCapKn, List<SupportReaction> reactions, List<DesignRow> rows)
    {
        // The JSON is written by hand. Strings pass through Esc, numbers use the invariant culture
        // so decimals use a dot, and the pile fields appear only for pile caps.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();

        sb.AppendLine("{");
        sb.AppendLine("  \"code\": \"IS 456:2000 + IS 1893:2016 + IS 2911\",");
        sb.AppendLine("  \"foundationType\": \"" + Esc(fndType) + "\",");
        sb.AppendLine("  \"soilType\": \"" + Esc(soil) + "\",");
        sb.AppendLine(string.Format(inv, "  \"sbcServiceKpa\": {0:0.0},", sbc));
        sb.AppendLine(string.Format(inv, "  \"sbcSeismicKpa\": {0:0.0},", sbcSeis));
        sb.AppendLine(string.Format(inv, "  \"fckMpa\": {0:0.0},", fck));
        sb.AppendLine(string.Format(inv, "  \"fyMpa\": {0:0.0},", fy));
        sb.AppendLine(string.Format(inv, "  \"nominalCoverMm\": {0},", cvr));
        sb.AppendLine(string.Format(inv, "  \"isPileCap\": {0},", isPileCap ? "true" : "false"));
        if (isPileCap)
        {
            sb.AppendLine(string.Format(inv, "  \"pileDiaMm\": {0:0},", pileDia));
            sb.AppendLine(string.Format(inv, "  \"minPileSpacingMm\": {0:0},", pileSp));
            sb.AppendLine(string.Format(inv, "  \"singlePileSafeCapacityKn\": {0:0.0},", pileCapKn));
        }

        sb.AppendLine("  \"supports\": [");
        for (int i = 0; i < rows.Count; i++)
        {
            var d = rows[i];
            // Coordinates come from the reaction with the same joint id, falling back to 0,0 when
            // none matches.
            var s = reactions.FirstOrDefault(r => r.JointId == d.JointId);
            double xm = s != null ? s.Xm : 0.0;
            double ym = s != null ? s.Ym : 0.0;

            // Doubled braces in the format string produce the literal braces of each JSON object.
            sb.Append(string.Format(inv, "    {{ \"mark\": \"{0}\", \"joint\": \"{1}\", \"x_m\": {2:0.000}, \"y_m\": {3:0.000}, \"B_m\": {4:0.00}, \"L_m\": {5:0.00}, \"H_mm\": {6:0}, \"piles\": {7}, \"pSls_kN\": {8:0.0}, \"pUls_kN\": {9:0.0}, \"rebar\": \"{10}\" }}",
                Esc(d.Mark), Esc(d.JointId), xm, ym, d.Bm, d.Lm, d.Hmm, d.PileCount, d.PSlsKn, d.PUlsKn, Esc(d.RebarCallout)));
            // A comma follows every entry except the last, so the array stays valid JSON.
            sb.AppendLine(i < rows.Count - 1 ? "," : "");
        }
        sb.AppendLine("  ]");
        sb.AppendLine("}");

        File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
    }

    private static string GetFirstText(Table tbl, int row, params string[] cols)
    {
        // Returns the trimmed value of the first listed column that exists and is non-blank in
        // this row, otherwise an empty string.
        foreach (string c in cols)
            if (tbl.Has(c))
            {
                string v = tbl.Get(row, c);
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
        return "";
    }

    private static double GetFirstNum(Table tbl, int row, params string[] cols)
    {
        // Unlike GetFirstText, this stops at the first column that exists, even when that row's
        // value is blank, and returns GetNumber's result with default 0.
        foreach (string c in cols)
            if (tbl.Has(c)) return tbl.GetNumber(row, c, 0.0);
        return 0.0;
    }

    private static string Esc(string s)
    {
        // Null becomes an empty string. Backslashes are escaped before quotes, so the backslashes
        // added for quotes are not doubled.
        return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
