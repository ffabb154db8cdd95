/*
 * Checks ETABS shear wall piers and coupling beams (spandrels) against code limits on thickness
 * and shear stress. Run reads material and limit inputs, then switches the model to kN-m-C units
 * while it optionally runs the analysis, selects combinations for output and reads the pier and
 * spandrel tables. The units are restored afterwards. ReadPiers and ReadSpandrels merge a design
 * summary table and a forces table into one record per story and label, keeping the maxima. Run
 * then computes nominal shear stresses and flags, and builds a ControlResult with summary, pier
 * and spandrel tables, messages and numeric keys. Any exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Sdk;
using ETABSv1;

// IS 13920:2016 / IS 456:2000 reinforced-concrete shear wall & coupling beam check.
// Reads ETABS shear-wall Pier / Spandrel design data and evaluates IS 13920:2016
// Clause 10.1 (thickness / minimum reinforcement / two-curtain reinforcement for
// thick walls and high shear) and Clause 10.5 (coupling beams / spandrels requiring
// diagonal reinforcement when shear exceeds 0.1*(L/D)*sqrt(fck)).
// Maximum shear stress uses tau_c,max per IS 456:2000 Table 20.
public class InShearWall : IControl
{
    /// <summary>
    /// One record per story|pier key. Lengths are in mm, forces in kN and moment in kN·m. Geometry
    /// and forces hold the maxima over all table rows for that key, and Run fills in the flags and
    /// StatusText.
    /// </summary>
    private sealed class PierRec
    {
        public string Story;
        public string Pier;
        public double LwMm;
        public double TwMm;
        public double DcRatio;
        public double VuKn;
        public double PuKn;
        public double MuKnM;
        public double TauVMpa;
        public double ShearDc;
        public bool ThickFail;
        public bool TwoCurtainReq;
        public bool ShearFail;
        public bool EtabsDcFail;
        public string StatusText;
    }

    /// <summary>
    /// One record per story|spandrel key, with the same units and maximum-merging rules as PierRec.
    /// Run fills in the stresses, flags and StatusText.
    /// </summary>
    private sealed class SpandrelRec
    {
        public string Story;
        public string Spandrel;
        public double LengthMm;
        public double DepthMm;
        public double BwMm;
        public double VuKn;
        public double TauVMpa;
        public double DiagThresholdMpa;
        public bool NeedsDiagRebar;
        public bool ShearFail;
        public string StatusText;
    }

    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // Inputs are clamped to floors, so FckMpa 15 becomes 20 and MinWallThicknessMm 100
            // becomes 150; larger values pass through unchanged.
            double fck = Math.Max(20.0, ctx.GetNumber("FckMpa", 30.0));
            double fy = Math.Max(415.0, ctx.GetNumber("FyMpa", 500.0));
            double minTw = Math.Max(150.0, ctx.GetNumber("MinWallThicknessMm", 150.0));
            bool runAnalysisIfNeeded = ctx.GetBool("RunAnalysisIfNeeded", false);

            // The two-curtain stress threshold is 0.25·√fck; with fck 30 it is about 1.37 MPa,
            // while tauCMax is 3.5 MPa.
            double tauCMax = TauCMaxMpa(fck);
            double twoCurtainShearThresh = 0.25 * Math.Sqrt(fck);

            cSapModel sap = ctx.Etabs.SapModel;
            // The units are saved before kN-m-C is set, and the finally block restores them even
            // if the analysis or table reading throws.
            eUnits prevUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.kN_m_C);
            string usedPierTable = "";
            string usedSpandrelTable = "";
            List<PierRec> piers;
            List<SpandrelRec> spandrels;
            try
            {
                // The analysis runs only when it is requested and the model is not locked.
                if (runAnalysisIfNeeded && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                // Output selection is reset to every response combination before any table is
                // read; errors in this step are swallowed.
                SelectAllForOutput(sap);

                piers = ReadPiers(ctx, out usedPierTable);
                spandrels = ReadSpandrels(ctx, out usedSpandrelTable);
            }
            finally
            {
                sap.SetPresentUnits(prevUnits);
            }

            // The result fails only when both lists are empty; a model with only piers or only
            // spandrels is still checked.
            if (piers.Count == 0 && spandrels.Count == 0)
            {
                return ControlResult.Failed("No Shear Wall Pier or Spandrel design/force tables found. Assign pier/spandrel labels and run ETABS shear wall design first.");
            }

            int pPass = 0, pFail = 0, pThickFail = 0, pShearFail = 0, pTwoCurtReq = 0;
            double maxTau = 0.0;
            double maxDc = 0.0;
            foreach (var p in piers)
            {
                // Thickness is checked only when it is known (above 0), with a 0.1 mm tolerance,
                // so 149.95 mm against a 150 mm limit passes.
                p.ThickFail = p.TwMm > 0.0 && p.TwMm < minTw - 0.1;
                if (p.ThickFail)
                {
                    pThickFail++;
                }

                // Effective nominal shear area 0.8*Lw*tw (tw web thickness).
                double lwEff = (p.LwMm > 0.0) ? 0.8 * p.LwMm : 0.0;
                // Stress is computed only when Lw, tw and Vu are all positive; otherwise TauVMpa
                // and ShearDc stay 0 and the pier cannot fail on shear. For example Vu 500 kN, tw
                // 200 mm and Lw 3000 mm give lwEff 2400 and tau 500000/480000 ≈ 1.04 MPa, which is
                // ShearDc ≈ 0.30 against 3.5 MPa.
                if (lwEff > 0.0 && p.TwMm > 0.0 && p.VuKn > 0.0)
                {
                    p.TauVMpa = (p.VuKn * 1000.0) / (p.TwMm * lwEff);
                    p.ShearDc = p.TauVMpa / tauCMax;
                    if (p.TauVMpa > maxTau)
                    {
                        maxTau = p.TauVMpa;
                    }
                    if (p.TauVMpa > tauCMax + 1e-4)
                    {
                        p.ShearFail = true;
                    }
                }

                // IS 13920:2016 Cl. 10.1.2 / 10.1.7: thick or highly sheared walls need two curtains.
                p.TwoCurtainReq = (p.TwMm >= 199.9 || p.TauVMpa > twoCurtainShearThresh);
                // The 199.9 mm cutoff lets a 200 mm wall stored as 199.95 count as thick. This
                // flag never causes a failure; it only changes the pass text and adds to a count.
                if (p.TwoCurtainReq)
                {
                    pTwoCurtReq++;
                }

                if (p.DcRatio > maxDc)
                {
                    maxDc = p.DcRatio;
                }
                // The ETABS design D/C ratio is an independent failure criterion, with the same
                // 1e-4 tolerance used for stress.
                if (p.DcRatio > 1.0 + 1e-4)
                {
                    p.EtabsDcFail = true;
                }
                if (p.ShearFail)
                {
                    pShearFail++;
                }

                // A pier fails if any one of thickness, stress or ETABS D/C fails, and every
                // failing reason is listed in StatusText.
                var failreasons = new List<string>();
                if (p.ThickFail)
                {
                    failreasons.Add(string.Format(inv, "tw={0:0}mm < {1:0}mm", p.TwMm, minTw));
                }
                if (p.ShearFail)
                {
                    failreasons.Add(string.Format(inv, "tau_v={0:0.00} > {1:0.00} MPa", p.TauVMpa, tauCMax));
                }
                if (p.EtabsDcFail)
                {
                    failreasons.Add(string.Format(inv, "D/C={0:0.00} > 1.00", p.DcRatio));
                }

                if (failreasons.Count > 0)
                {
                    pFail++;
                    p.StatusText = "FAIL: " + string.Join("; ", failreasons.ToArray());
                }
                else
                {
                    pPass++;
                    p.StatusText = p.TwoCurtainReq ? "PASS (2-curtain req)" : "PASS";
                }
            }

            // Spandrel coupling beam checks (IS 13920:2016 Cl. 10.5.2 / 10.5.3).
            int sDiagReq = 0, sShearFail = 0;
            foreach (var s in spandrels)
            {
                // Spandrels without a known width and depth get "N/A", keep zero stress and are
                // not counted in either total.
                if (s.BwMm > 0.0 && s.DepthMm > 0.0)
                {
                    // Nominal shear stress = Vu / (bw * 0.9 * D).
                    double dEff = 0.9 * s.DepthMm;
                    s.TauVMpa = (s.VuKn * 1000.0) / (s.BwMm * dEff);
                    // A missing length defaults L/D to 2. For example Vu 300 kN, bw 200 mm, D 600
                    // mm and L 1200 mm give dEff 540, tau ≈ 2.78 MPa and a threshold of 0.1·2·√30
                    // ≈ 1.10 MPa, so with fck 30 the beam needs diagonal rebar but passes 3.5 MPa,
                    // giving WARNING.
                    double lOverD = (s.LengthMm > 0.0) ? (s.LengthMm / s.DepthMm) : 2.0;
                    s.DiagThresholdMpa = 0.1 * lOverD * Math.Sqrt(fck);
                    s.NeedsDiagRebar = s.TauVMpa > s.DiagThresholdMpa;
                    s.ShearFail = s.TauVMpa > tauCMax + 1e-4;
                    if (s.NeedsDiagRebar)
                    {
                        sDiagReq++;
                    }
                    if (s.ShearFail)
                    {
                        sShearFail++;
                    }
                    // Shear failure takes precedence over the diagonal-rebar warning in the status
                    // text.
                    if (s.ShearFail)
                    {
                        s.StatusText = "FAIL" + string.Format(inv, " (tau_v={0:0.00} > {1:0.00} MPa)", s.TauVMpa, tauCMax);
                    }
                    else if (s.NeedsDiagRebar)
                    {
                        s.StatusText = "WARNING (Diagonal rebar req — Cl. 10.5.3)";
                    }
                    else
                    {
                        s.StatusText = "PASS";
                    }
                }
                else
                {
                    s.StatusText = "N/A";
                }
            }

            // The overall status is fail if any pier fails or any spandrel exceeds tauCMax;
            // otherwise it is warning if any spandrel needs diagonal rebar; otherwise pass.
            // Two-curtain flags never raise a warning.
            int totalFail = pFail + sShearFail;
            var result = ControlResult.Ok(string.Format(inv,
                "IS 13920:2016 Cl. 10 Shear Wall Check (M{0:0}): {1}/{2} piers passed ({3} failed, {4} require 2-curtain web steel >= 0.25%), {5} coupling beams checked ({6} require diagonal rebar).",
                fck, pPass, piers.Count, pFail, pTwoCurtReq, spandrels.Count, sDiagReq));

            result.Set("Status", totalFail > 0 ? "fail" : (sDiagReq > 0 ? "warning" : "pass"));

            var summaryTable = new ResultTable("Summary — IS 13920:2016 Cl. 10 Shear Walls & Coupling Beams",
                new[] { "Criterion", "IS 13920:2016 Clause / Limit", "Result" });
            summaryTable.AddRow(new object[] { "Pier Table Read", "IS 456 / IS 13920", string.IsNullOrEmpty(usedPierTable) ? "-" : usedPierTable });
            summaryTable.AddRow(new object[] { "Piers Evaluated", "-", string.Format(inv, "{0} ({1} {2}, {3} {4})", piers.Count, pPass, "PASS", pFail, "FAIL") });
            summaryTable.AddRow(new object[] { "Min Wall Thickness tw", string.Format(inv, ">= {0:0} mm (Cl. 10.1.2)", minTw), string.Format(inv, "{0} violations", pThickFail) });
            summaryTable.AddRow(new object[] { "Two-Curtain Min Steel", string.Format(inv, "rho_v = rho_h >= {0:0.00}% (Cl. 10.1.6); 2 curtains if tw >= 200 mm or tau_v > {1:0.00} MPa (Cl. 10.1.7)", 0.25, twoCurtainShearThresh), string.Format(inv, "{0} piers require 2 curtains", pTwoCurtReq) });
            summaryTable.AddRow(new object[] { "Max Pier Shear Stress tau_v", string.Format(inv, "<= tau_c,max = {0:0.00} MPa (IS 456 Table 20)", tauCMax), string.Format(inv, "Max {0:0.00} MPa ({1} failed)", maxTau, pShearFail) });
            summaryTable.AddRow(new object[] { "Coupling Beams (Cl. 10.5)", "Diagonal rebar if tau_v > 0.1*(L/D)*sqrt(fck) (Cl. 10.5.3)", string.Format(inv, "{0} checked ({1} need diagonal rebar, {2} shear failed)", spandrels.Count, sDiagReq, sShearFail) });
            result.AddTable(summaryTable);

            if (piers.Count > 0)
            {
                // The pier table shows at most 40 rows, with failing piers first and each group
                // sorted by descending shear stress.
                var sorted = piers
                    .OrderByDescending(p => (p.ThickFail || p.ShearFail || p.EtabsDcFail) ? 1 : 0)
                    .ThenByDescending(p => p.TauVMpa)
                    .Take(40)
                    .ToList();
                var pierTable = new ResultTable("Shear Wall Pier Summary (IS 13920:2016 Cl. 10)",
                    new[] { "Story", "Pier", "Lw (mm)", "tw (mm)", "Vu (kN)", "tau_v (MPa)", "D/C", "Min As_v/m (mm2/m)", "Status" });
                foreach (var sp in sorted)
                {
                    // With tw 200 mm this gives 0.0025·200·1000 = 500 mm²/m; a pier of unknown
                    // thickness shows "-".
                    double asMinVPerM = 0.0025 * sp.TwMm * 1000.0; // 0.25% of tw in mm2/m
                    pierTable.AddRow(new object[] {
                        sp.Story, sp.Pier,
                        (sp.LwMm > 0.0 ? sp.LwMm.ToString("0", inv) : "-"),
                        (sp.TwMm > 0.0 ? sp.TwMm.ToString("0", inv) : "-"),
                        sp.VuKn.ToString("0.0", inv),
                        sp.TauVMpa.ToString("0.00", inv),
                        (sp.DcRatio > 0.0 ? sp.DcRatio.ToString("0.00", inv) : "-"),
                        (asMinVPerM > 0.0 ? asMinVPerM.ToString("0", inv) : "-"),
                        sp.StatusText
                    });
                }
                result.AddTable(pierTable);
            }

            if (spandrels.Count > 0)
            {
                var spTable = new ResultTable("Coupling Beam / Spandrel Check (IS 13920:2016 Cl. 10.5)",
                    new[] { "Story", "Spandrel", "L (mm)", "D (mm)", "bw (mm)", "Vu (kN)", "tau_v (MPa)", "Diag Limit (MPa)", "Status" });
                // At most 30 spandrels are listed, in dictionary order and not sorted by severity,
                // while the summary counts cover all of them.
                foreach (var sd in spandrels.Take(30))
                {
                    spTable.AddRow(new object[] {
                        sd.Story, sd.Spandrel,
                        (sd.LengthMm > 0.0 ? sd.LengthMm.ToString("0", inv) : "-"),
                        (sd.DepthMm > 0.0 ? sd.DepthMm.ToString("0", inv) : "-"),
                        (sd.BwMm > 0.0 ? sd.BwMm.ToString("0", inv) : "-"),
                        sd.VuKn.ToString("0.0", inv),
                        sd.TauVMpa.ToString("0.00", inv),
                        sd.DiagThresholdMpa.ToString("0.00", inv),
                        sd.StatusText
                    });
                }
                result.AddTable(spTable);
            }

            result.AddMessage("IS 13920:2016 Cl. 10.1.6-10.1.8: Web steel spacing shall not exceed min(lw/5, 3*tw, 450 mm). Provide minimum 2 curtains when tw >= 200 mm or tau_v > 0.25*sqrt(fck).");
            {
                const string disclaimer = "DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.";
                result.AddMessage(disclaimer);
            }
            // These keys give the totals over all records, not only the rows shown in the tables.
            result.Set("inWallPierCount", piers.Count);
            result.Set("inWallPierFail", pFail);
            result.Set("inWallMaxTauVMpa", Math.Round(maxTau, 3));
            result.Set("inSpandrelCount", spandrels.Count);
            result.Set("inSpandrelDiagReq", sDiagReq);
            return result;

        }
        catch (Exception ex)
        {
            // Any exception, including those from table reading, is logged and returned as a
            // failed result; the units have already been restored by the inner finally.
            ctx.Log("Error in in.shearwall: " + ex.Message);
            return ControlResult.Failed("Shear wall check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// This is a step function on lower band bounds, so an fck of 32 falls in the 30 band and gives
    /// 3.5 MPa, and 45 gives 4.0 MPa.
    /// </summary>
    private static double TauCMaxMpa(double fckMpa)
    {
        // IS 456:2000 Table 20 - maximum shear stress in concrete with shear reinforcement (tau_c,max)
        if (fckMpa >= 40.0) return 4.0;
        if (fckMpa >= 35.0) return 3.7;
        if (fckMpa >= 30.0) return 3.5;
        if (fckMpa >= 25.0) return 3.1;
        return 2.8; // M20 and below
    }

    /// <summary>
    /// The design summary table is merged first, then "Pier Forces". A pier found only in the
    /// forces table gets a record with zero length and thickness, so Run skips its stress and
    /// thickness checks. usedTable names the design table found, or "Pier Forces" when no design
    /// table was found. Keys ignore letter case.
    /// </summary>
    private static List<PierRec> ReadPiers(ControlContext ctx, out string usedTable)
    {
        usedTable = "";
        var map = new Dictionary<string, PierRec>(StringComparer.OrdinalIgnoreCase);

        Table designTable = FindTableByPrefix(ctx, "Shear Wall Pier Design Summary", out usedTable);
        if (designTable != null && designTable.RowCount > 0)
        {
            string cStory = FindColumn(designTable, "Story");
            string cPier = FindColumn(designTable, "Pier");
            string cLw = FindColumn(designTable, "Length", "Lw", "BottomLength", "TopLength");
            string cTw = FindColumn(designTable, "Thickness", "Thick", "BottomThick", "TopThick");
            string cDc = FindColumn(designTable, "D/C Ratio", "DCRatio", "PMMRatio", "Ratio");
            string cV = FindColumn(designTable, "Vu", "V2", "Shear");
            for (int i = 0; i < designTable.RowCount; i++)
            {
                // Rows without a pier label are skipped, but a missing story column gives an empty
                // story, so the same pier on different stories would merge under the key "|pier".
                string story = cStory != null ? designTable.Get(i, cStory).Trim() : "";
                string pier = cPier != null ? designTable.Get(i, cPier).Trim() : "";
                if (pier.Length == 0)
                {
                    continue;
                }
                string key = story + "|" + pier;
                double lw = (cLw != null) ? ParseDouble(designTable.Get(i, cLw), 0.0) : 0.0;
                double tw = (cTw != null) ? ParseDouble(designTable.Get(i, cTw), 0.0) : 0.0;
                double dc = (cDc != null) ? ParseDouble(designTable.Get(i, cDc), 0.0) : 0.0;
                double v = (cV != null) ? Math.Abs(ParseDouble(designTable.Get(i, cV), 0.0)) : 0.0;
                // The unit check assumes values above the cutoff are millimetres and smaller ones
                // are metres, so 3.0 becomes 3000 and 3000 stays 3000. For thickness, 0.2 becomes
                // 200.
                double lwMm = (lw > 50.0 ? lw : lw * 1000.0);
                double twMm = (tw > 5.0 ? tw : tw * 1000.0);
                PierRec rec;
                if (!map.TryGetValue(key, out rec))
                {
                    rec = new PierRec { Story = story, Pier = pier, LwMm = lwMm, TwMm = twMm, DcRatio = dc, VuKn = v };
                    map[key] = rec;
                }
                else
                {
                    // For duplicate rows each field keeps its own maximum, so the stored length,
                    // thickness, D/C and shear can come from different rows.
                    if (lwMm > rec.LwMm) rec.LwMm = lwMm;
                    if (twMm > rec.TwMm) rec.TwMm = twMm;
                    if (dc > rec.DcRatio) rec.DcRatio = dc;
                    if (v > rec.VuKn) rec.VuKn = v;
                }
            }
        }

        Table forces = SafeGetTable(ctx, "Pier Forces");
        if (forces != null && forces.RowCount > 0)
        {
            if (usedTable.Length == 0) usedTable = "Pier Forces";
            string cStory = FindColumn(forces, "Story");
            string cPier = FindColumn(forces, "Pier");
            string cP = FindColumn(forces, "P");
            string cV2 = FindColumn(forces, "V2");
            string cM3 = FindColumn(forces, "M3");
            for (int i = 0; i < forces.RowCount; i++)
            {
                string story = cStory != null ? forces.Get(i, cStory).Trim() : "";
                string pier = cPier != null ? forces.Get(i, cPier).Trim() : "";
                if (pier.Length == 0)
                {
                    continue;
                }
                string key = story + "|" + pier;
                double p = (cP != null) ? ParseDouble(forces.Get(i, cP), 0.0) : 0.0;
                // Negative P is treated as compression and stored as a positive value; tension
                // rows contribute 0.
                double pk = (p < 0.0) ? -p : 0.0; // compression +ve
                double v2 = (cV2 != null) ? Math.Abs(ParseDouble(forces.Get(i, cV2), 0.0)) : 0.0;
                double m3 = (cM3 != null) ? Math.Abs(ParseDouble(forces.Get(i, cM3), 0.0)) : 0.0;
                PierRec rec;
                if (!map.TryGetValue(key, out rec))
                {
                    rec = new PierRec { Story = story, Pier = pier };
                    map[key] = rec;
                }
                // Forces-table shear can raise VuKn above the design-table value, because only
                // larger values replace the stored ones.
                if (pk > rec.PuKn) rec.PuKn = pk;
                if (v2 > rec.VuKn) rec.VuKn = v2;
                if (m3 > rec.MuKnM) rec.MuKnM = m3;
            }
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// This follows the same two-table merge as ReadPiers, except that the forces table only raises
    /// shear on spandrels already read from the design table; spandrels found only in "Spandrel
    /// Forces" are ignored, and usedTable is never set to that name.
    /// </summary>
    private static List<SpandrelRec> ReadSpandrels(ControlContext ctx, out string usedTable)
    {
        usedTable = "";
        var map = new Dictionary<string, SpandrelRec>(StringComparer.OrdinalIgnoreCase);

        Table designTable = FindTableByPrefix(ctx, "Shear Wall Spandrel Design Summary", out usedTable);
        if (designTable != null && designTable.RowCount > 0)
        {
            string cStory = FindColumn(designTable, "Story");
            string cSpan = FindColumn(designTable, "Spandrel");
            string cL = FindColumn(designTable, "Length");
            string cD = FindColumn(designTable, "Depth", "LeftDepth", "RightDepth");
            string cTw = FindColumn(designTable, "Thickness", "Thick", "LeftThick", "RightThick");
            string cV = FindColumn(designTable, "Vu", "V2", "Shear");
            for (int i = 0; i < designTable.RowCount; i++)
            {
                string story = cStory != null ? designTable.Get(i, cStory).Trim() : "";
                string span = cSpan != null ? designTable.Get(i, cSpan).Trim() : "";
                if (span.Length == 0)
                {
                    continue;
                }
                string key = story + "|" + span;
                double l = (cL != null) ? ParseDouble(designTable.Get(i, cL), 0.0) : 0.0;
                double d = (cD != null) ? ParseDouble(designTable.Get(i, cD), 0.0) : 0.0;
                double bw = (cTw != null) ? ParseDouble(designTable.Get(i, cTw), 0.0) : 0.0;
                double v = (cV != null) ? Math.Abs(ParseDouble(designTable.Get(i, cV), 0.0)) : 0.0;
                // Length and depth use the 50 cutoff and width uses the 5 cutoff to decide between
                // metres and millimetres, as for piers.
                double lMm = (l > 50.0 ? l : l * 1000.0);
                double dMm = (d > 50.0 ? d : d * 1000.0);
                double bwMm = (bw > 5.0 ? bw : bw * 1000.0);
                SpandrelRec rec;
                if (!map.TryGetValue(key, out rec))
                {
                    rec = new SpandrelRec { Story = story, Spandrel = span, LengthMm = lMm, DepthMm = dMm, BwMm = bwMm, VuKn = v };
                    map[key] = rec;
                }
                else
                {
                    if (v > rec.VuKn) rec.VuKn = v;
                    if (lMm > rec.LengthMm) rec.LengthMm = lMm;
                    if (dMm > rec.DepthMm) rec.DepthMm = dMm;
                    if (bwMm > rec.BwMm) rec.BwMm = bwMm;
                }
            }
        }

        Table forces = SafeGetTable(ctx, "Spandrel Forces");
        if (forces != null && forces.RowCount > 0)
        {
            string cStory = FindColumn(forces, "Story");
            string cSpan = FindColumn(forces, "Spandrel");
            string cV2 = FindColumn(forces, "V2");
            for (int i = 0; i < forces.RowCount; i++)
            {
                string story = cStory != null ? forces.Get(i, cStory).Trim() : "";
                string span = cSpan != null ? forces.Get(i, cSpan).Trim() : "";
                if (span.Length == 0)
                {
                    continue;
                }
                string key = story + "|" + span;
                double v2 = (cV2 != null) ? Math.Abs(ParseDouble(forces.Get(i, cV2), 0.0)) : 0.0;
                SpandrelRec rec;
                if (map.TryGetValue(key, out rec))
                {
                    if (v2 > rec.VuKn) rec.VuKn = v2;
                }
            }
        }

        return map.Values.ToList();
    }

    /// <summary>
    /// The prefix may appear anywhere in a table name, with case ignored. Names containing "IS 456"
    /// are tried first, then names containing "Indian", then the rest. The first non-empty table
    /// wins, and per-table errors are skipped. If none is found, this returns null and leaves
    /// usedTable empty.
    /// </summary>
    private static Table FindTableByPrefix(ControlContext ctx, string prefix, out string usedTable)
    {
        usedTable = "";
        try
        {
            IList<string> names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                foreach (string t in names.Where(n => n != null && n.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0).OrderByDescending(n => n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : (n.IndexOf("Indian", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)).ToList())
                {
                    try
                    {
                        Table t2 = ctx.Etabs.GetTable(t);
                        if (t2 != null && t2.RowCount > 0)
                        {
                            usedTable = t;
                            return t2;
                        }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    private static Table SafeGetTable(ControlContext ctx, string name)
    {
        try
        {
            // An exception from GetTable becomes null, so callers treat an unreadable table the
            // same as an absent one.
            return ctx.Etabs.GetTable(name);
        }
        catch
        {
            return null;
        }
    }

    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            // All cases and combinations are deselected first, then only the response combinations
            // are selected. This happens only when GetNameList returns 0 and a non-null name list.
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int n = 0;
            string[] names = null;
            if (sap.RespCombo.GetNameList(ref n, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    sap.Results.Setup.SetComboSelectedForOutput(names[i], true);
                }
            }
        }
        catch { }
    }

    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }
        double d;
        // NumberStyles.Any with the invariant culture accepts values such as "1,234.5" as 1234.5;
        // blank or unparsable text returns the fallback.
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
        {
            return d;
        }
        return fallback;
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // Exact column names are tried first, in candidate order. Only if none matches exactly is
        // a substring match tried, again in candidate order, returning the first column whose name
        // contains the candidate. Null means no column matched.
        foreach (string c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (string c in candidates)
        {
            string found = t.Columns.FirstOrDefault(col => col.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
            if (found != null) return found;
        }
        return null;
    }
}
