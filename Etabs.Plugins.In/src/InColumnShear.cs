/*
 * Checks every vertical frame in the open ETABS model against four rules: capacity shear, hoop
 * spacing in the end confining zone, confining steel area and the length available for lap
 * splices. It then returns a ControlResult with a summary table and a detail table. Run reads and
 * clamps the user options, then switches to N-mm units to read section sizes, concrete strengths
 * and column geometry. It switches to kN-m to select all combinations and read the column force
 * table, and a finally block restores the caller's units. Forces are stored as running maxima
 * under "story|name" keys. Each column is then matched to its section and forces and checked with
 * one shared hoop layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;
using Etabs.Plugins.In;

/// <summary>
/// In.ColumnShear (IS 13920:2016 Cl. 7.3-7.5 Column Capacity Shear & Confinement)
/// • Calculates column design shear using capacity approach: Vu = max(V_analysis, 1.4*(Mp1 + Mp2)/h)
/// • Computes Special Confining Zone (Lo) at column ends as max(D_max, h_clear/6, 450 mm)
/// • Enforces hoop spacing, confining reinforcement area (Ash), and 135-degree seismic hook lengths
/// </summary>
public class InColumnShear : IControl
{
    /// <summary>
    /// Rectangular sections store t2 as width and t3 as depth. Circular sections store the diameter
    /// in both fields. All values are in mm because they are read under N-mm units.
    /// </summary>
    private sealed class SectionProps
    {
        public string Name;
        public bool IsCircular;
        public double WidthMm;
        public double DepthMm;
        public double FckMpa;
    }

    /// <summary>
    /// ClearHeightMm holds the vertical distance between the frame's two end points. Run replaces a
    /// value of 500 mm or less with 3000 mm.
    /// </summary>
    private sealed class ColMeta
    {
        public string UniqueName;
        public string Label;
        public string Story;
        public string SectionName;
        public double ClearHeightMm;
    }

    /// <summary>
    /// These are running maxima for one key: compression as a positive kN value, the larger of |V2|
    /// and |V3|, and the larger of |M2| and |M3|. All three start at zero.
    /// </summary>
    private sealed class ColForces
    {
        public double MaxAxialKn;
        public double MaxShearKn;
        public double MaxMomentKnM;
    }

    /// <summary>
    /// Holds one evaluated column. It feeds both the failure filter and the detail table.
    /// </summary>
    private sealed class ColShearRow
    {
        public string Story;
        public string Column;
        public string SectionName;
        public double WidthMm;
        public double DepthMm;
        public double ClearHeightMm;
        public double FckMpa;

        public double VuAnalysisKn;
        public double VuCapacityKn;
        public double VuDesignKn;
        public double VCapacityProvKn;

        public double LoMm;
        public double MaxHoopSpacingMm;
        public double AshReqMm2;
        public double AshProvMm2;
        public double LapZoneClearMm;

        public bool ShearPass;
        public bool SpacingPass;
        public bool AshPass;
        public bool LapZonePass;
        public string IssueText;
    }

    public ControlResult Run(ControlContext ctx)
    {
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // Each option is clamped to a floor. For example, DefaultFckMpa 15 becomes 20 and
            // FyMpa 250 becomes 415. Fy comes only from this option, while fck read from a model
            // material is not clamped.
            double userFck = Math.Max(20.0, ctx.GetNumber("DefaultFckMpa", 30.0));
            double userFy = Math.Max(415.0, ctx.GetNumber("FyMpa", 500.0));
            double cover = Math.Max(25.0, ctx.GetNumber("ClearCoverMm", 40.0));
            // Bar diameters arrive as text and are parsed with the invariant culture, then
            // rounded. Unparseable text falls back to the default, and hoops below 8 mm are raised
            // to 8 mm. MinLongBarDiaMm has no floor.
            int hoopDia = (int)Math.Round(ParseDouble(ctx.GetText("HoopDiaMm", "10"), 10.0));
            if (hoopDia < 8) hoopDia = 8;
            double hoopSpacing = Math.Max(40.0, ctx.GetNumber("HoopSpacingMm", 100.0));
            // At least two legs are used. A value of 3.4 rounds to 3.
            int hoopLegs = Math.Max(2, (int)Math.Round(ctx.GetNumber("HoopLegs", 3.0)));
            int minLongDia = (int)Math.Round(ParseDouble(ctx.GetText("MinLongBarDiaMm", "16"), 16.0));
            bool runAnalysis = ctx.GetBool("RunDesignIfNeeded", false);

            double hookExt = Etabs.Plugins.In.InRebar.SeismicHookExtensionMm(hoopDia);
            double hoopArea = Etabs.Plugins.In.InRebar.AreaMm2(hoopDia);
            // The provided confining area is legs times one hoop bar area. This single value is
            // checked against every column's Ash requirement and is also used as Asv in the shear
            // capacity.
            double provArea = hoopLegs * hoopArea;

            var sap = ctx.Etabs.SapModel;
            // The units are saved so the finally block can restore them even if a read throws.
            eUnits oldUnits = sap.GetPresentUnits();
            var sectionMap = new Dictionary<string, SectionProps>(StringComparer.OrdinalIgnoreCase);
            var colMetaList = new List<ColMeta>();
            var forceMap = new Dictionary<string, ColForces>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Analysis runs only when requested and the model is unlocked. Otherwise the
                // existing model state is read as it stands.
                if (runAnalysis && !sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                // Sections and coordinates are read in N-mm, so dimensions and heights come back
                // in millimetres. The force table is read after the switch to kN-m.
                sap.SetPresentUnits(eUnits.N_mm_C);
                ReadColumnSections(sap, userFck, sectionMap);
                ReadColumns(sap, colMetaList);
                sap.SetPresentUnits(eUnits.kN_m_C);
                // All response combinations are selected for output before the force table is
                // read.
                SelectAllForOutput(sap);
                ReadColumnForces(ctx, forceMap);
            }
            finally { sap.SetPresentUnits(oldUnits); }

            // ReadColumns swallows its own errors, so both a model with no vertical frames and one
            // whose reads failed end here.
            if (colMetaList.Count == 0)
            {
                return ControlResult.Failed("No concrete columns found in the ETABS model.");
            }

            var rows = new List<ColShearRow>();
            int passCount = 0, failCount = 0;
            int failShear = 0, failSpacing = 0, failAsh = 0, failLap = 0;

            foreach (var col in colMetaList)
            {
                SectionProps sec;
                // Columns with no section name, or with a section that was neither a readable
                // rectangle nor a circle, are skipped. They appear in no count.
                if (string.IsNullOrEmpty(col.SectionName)) continue;
                if (!sectionMap.TryGetValue(col.SectionName, out sec)) continue;

                ColForces cf;
                // The column is looked up by story plus unique name first, then story plus label,
                // matching the two keys that ReadColumnForces writes. A column with neither key
                // gets all-zero forces.
                forceMap.TryGetValue(col.Story + "|" + col.UniqueName, out cf);
                if (cf == null) forceMap.TryGetValue(col.Story + "|" + col.Label, out cf);
                if (cf == null) cf = new ColForces();

                double wMin = Math.Min(sec.WidthMm, sec.DepthMm);
                double dMax = Math.Max(sec.WidthMm, sec.DepthMm);
                // A height of 500 mm or less falls back to 3000 mm.
                double hClear = col.ClearHeightMm > 500.0 ? col.ClearHeightMm : 3000.0;
                double fck = sec.FckMpa > 0.0 ? sec.FckMpa : userFck;

                // Cl. 7.4.1: Special Confining Zone Lo
                double Lo = Math.Max(dMax, Math.Max(hClear / 6.0, 450.0));
                
                // Cl. 7.4.6: Max spacing in Lo
                double sMaxLo = Math.Min(wMin / 4.0, Math.Min(6.0 * minLongDia, 100.0));
                // Example for a 400x600 section, a 3000 mm height and 16 mm bars: Lo = max(600,
                // 500, 450) = 600 mm and sMaxLo = min(100, 96, 100) = 96 mm. The default 100 mm
                // spacing therefore fails. The 0.1 mm tolerance absorbs rounding.
                bool spacingPass = hoopSpacing <= sMaxLo + 0.1;

                // Cl. 7.4.8: Cross-sectional area of confining reinforcement Ash
                double Ag = sec.IsCircular ? Math.PI * dMax * dMax / 4.0 : (sec.WidthMm * sec.DepthMm);
                // The core subtracts cover on both faces, floored at 50 mm per side. A circle uses
                // dMax as its gross diameter and dCore as its core diameter.
                double bCore = Math.Max(50.0, sec.WidthMm - 2.0 * cover);
                double dCore = Math.Max(50.0, sec.DepthMm - 2.0 * cover);
                double Ak = sec.IsCircular ? Math.PI * dCore * dCore / 4.0 : (bCore * dCore);
                double hMax = Math.Max(bCore, dCore);
                // hx is the larger core side divided by the number of gaps between legs, capped at
                // 300 mm. For example, 40 mm cover on 400x600 gives a 320x520 core, and 3 legs
                // give hx = 520 / 2 = 260 mm.
                double hx = Math.Min(300.0, hMax / Math.Max(1.0, hoopLegs - 1.0));

                // This is Ag/Ak minus one, clamped at zero, with Ak floored at 1 to avoid division
                // by zero. In the example, 240000 / 166400 - 1 ≈ 0.442.
                double ashCalcFactor = Math.Max(0.0, (Ag / Math.Max(1.0, Ak)) - 1.0);
                double AshReq1 = 0.18 * hoopSpacing * hx * (fck / userFy) * ashCalcFactor;
                double AshReq2 = 0.05 * hoopSpacing * hx * (fck / userFy);
                // The example with s = 100, hx = 260, fck = 30 and fy = 500 gives AshReq1 =
                // 0.18*100*260*0.06*0.442 ≈ 124 mm² and AshReq2 = 78 mm². The requirement is
                // therefore 124 mm².
                double AshReq = Math.Max(AshReq1, AshReq2);
                // A 1 mm² tolerance lets a provided area just under the requirement pass.
                bool ashPass = provArea >= AshReq - 1.0;

                // Cl. 7.3.4: Design column shear
                double VuCapacity = cf.MaxMomentKnM > 0.0 ? (2.8 * cf.MaxMomentKnM / (hClear / 1000.0)) : (1.4 * cf.MaxShearKn);
                // VuCapacity is 2.8 times the single largest moment over hClear in metres, which
                // equals 1.4*(M+M) with both end moments set to that maximum. For example, M = 150
                // kN·m and h = 3 m give 140 kN. With no moment, VuCapacity is 1.4 times the
                // analysis shear. VuDesign is never below the analysis shear.
                double VuDesign = Math.Max(cf.MaxShearKn, VuCapacity);

                // Shear Capacity Calculation
                double dEff = Math.Max(100.0, dMax - cover - hoopDia - minLongDia * 0.5);
                // dEff is the larger dimension less cover, hoop and half a main bar, floored at
                // 100 mm: 600 - 40 - 10 - 8 = 542 mm in the example. The hoop shear in N is
                // divided by 1000 to give kN.
                double VsProv = 0.87 * userFy * provArea * dEff / hoopSpacing / 1000.0;
                
                double fck_sq = Math.Sqrt(fck / 25.0);
                // Compression in kN times 1000, divided by Ag*fck, gives a stress ratio. The
                // factor starts at 1 because only compression is stored, and it is capped at 1.5.
                // For example, 1200 kN on 240000 mm² at 30 MPa gives 1 + 3*1200000/7200000 = 1.5.
                double stressFactor = Math.Min(1.5, 1.0 + 3.0 * (cf.MaxAxialKn * 1000.0) / (Ag * fck));
                double VcProv = 0.48 * fck_sq * stressFactor * wMin * dEff / 1000.0;

                // The sum Vc + Vs is capped by the TauCMaxMpa stress over wMin*dEff. The next
                // check then allows a 0.5 kN tolerance.
                double VCapacityProv = Math.Min(TauCMaxMpa(fck) * wMin * dEff / 1000.0, VcProv + VsProv);
                bool shearPass = VuDesign <= VCapacityProv + 0.5;

                // Lap splices only in the clear length between the end confining zones
                double spliceLenReq = Math.Max(InRebar.DevelopmentLengthCompressionMm(minLongDia, fck, userFy), 24.0 * minLongDia);
                // The splice length is the larger of the compression development length and 24 bar
                // diameters, so 16 mm bars need at least 384 mm. The free zone is the smaller of
                // half the height and the height left after two Lo zones, never negative. For
                // example, h = 3000 and Lo = 600 give min(1500, 1800) = 1500 mm.
                double LapZoneClear = Math.Max(0.0, Math.Min(hClear * 0.5, hClear - 2.0 * Lo));
                bool lapPass = LapZoneClear >= spliceLenReq - 1.0;

                // Each criterion is counted on its own, so one column can add to several of these
                // counters.
                if (!shearPass) failShear++;
                if (!spacingPass) failSpacing++;
                if (!ashPass) failAsh++;
                if (!lapPass) failLap++;

                var issues = new List<string>();
                if (!shearPass) issues.Add(string.Format(inv, "Vu={0:0.0}kN > Vcap={1:0.0}kN", VuDesign, VCapacityProv));
                if (!spacingPass) issues.Add(string.Format(inv, "s={0:0} > {1:0}mm", hoopSpacing, sMaxLo));
                if (!ashPass) issues.Add(string.Format(inv, "Ash={0:0} < {1:0}mm2", provArea, AshReq));
                if (!lapPass) issues.Add(string.Format(inv, "Mid-zone {0:0}mm < Lap {1:0}mm (use couplers)", LapZoneClear, spliceLenReq));

                // A row passes only when all four checks pass. Its IssueText then joins the
                // message of every failed check.
                bool rowPass = shearPass && spacingPass && ashPass && lapPass;
                if (rowPass) passCount++; else failCount++;

                rows.Add(new ColShearRow
                {
                    Story = col.Story,
                    Column = col.Label,
                    SectionName = col.SectionName,
                    WidthMm = sec.WidthMm,
                    DepthMm = sec.DepthMm,
                    ClearHeightMm = hClear,
                    FckMpa = fck,
                    VuAnalysisKn = cf.MaxShearKn,
                    VuCapacityKn = VuCapacity,
                    VuDesignKn = VuDesign,
                    VCapacityProvKn = VCapacityProv,
                    LoMm = Lo,
                    MaxHoopSpacingMm = sMaxLo,
                    AshReqMm2 = AshReq,
                    AshProvMm2 = provArea,
                    LapZoneClearMm = LapZoneClear,
                    ShearPass = shearPass,
                    SpacingPass = spacingPass,
                    AshPass = ashPass,
                    LapZonePass = lapPass,
                    IssueText = rowPass ? "PASS" : "FAIL: " + string.Join("; ", issues.ToArray())
                });
            }

            int total = rows.Count;
            // DefaultIfEmpty keeps Max from throwing when every column was skipped. In that case
            // maxLo reports 450 and maxVu reports 0.
            double maxLo = rows.Select(r => r.LoMm).DefaultIfEmpty(450.0).Max();
            double maxVu = rows.Select(r => r.VuDesignKn).DefaultIfEmpty(0.0).Max();

            // The result is Ok even when columns fail. The outcome is carried by the Status value
            // and the counts.
            var result = ControlResult.Ok(string.Format(inv,
                "IS 13920:2016 Cl. 7.3-7.5 Column Shear & Confinement: {0}/{1} passed, {2} failed. Hoops {3}mm ({4} legs) @ {5:0} mm c/c, 135-deg hook = {6:0} mm, max lo = {7:0} mm.",
                passCount, total, failCount, hoopDia, hoopLegs, hoopSpacing, hookExt, maxLo));
            result.Set("Status", failCount > 0 ? "fail" : "pass");

            var summary = new ResultTable("Summary — IS 13920:2016 Cl. 7.3-7.5 Column Capacity Shear & Confinement",
                new[] { "Criterion", "IS 13920:2016 Requirement", "Result" });
            summary.AddRow(new object[] { "Columns Evaluated", "-", string.Format(inv, "{0} ({1} {2}, {3} {4})", total, passCount, "PASS", failCount, "FAIL") });
            summary.AddRow(new object[] { "Capacity Shear Vu (Cl. 7.3.4)", "Vu = max(V_analysis, 1.4*(Mp1+Mp2)/h_st) <= Vc+Vs", string.Format(inv, "Max Vu = {0:0.0} kN ({1} failed)", maxVu, failShear) });
            summary.AddRow(new object[] { "Special Confining Zone lo (Cl. 7.4.1)", "lo = max(D_max, h_clear/6, 450 mm)", string.Format(inv, "Max lo = {0:0} mm", maxLo) });
            summary.AddRow(new object[] { "Hoop Spacing in lo (Cl. 7.4.6)", "s <= min(b_min/4, 6*db, 100 mm)", string.Format(inv, "Provided {0:0} mm ({1} failed)", hoopSpacing, failSpacing) });
            summary.AddRow(new object[] { "Confining Area Ash (Cl. 7.4.8)", "max(0.18*s*h*(fck/fy)*(Ag/Ak-1), 0.05*s*h*(fck/fy))", string.Format(inv, "Provided {0:0} mm2 ({1} failed)", provArea, failAsh) });
            summary.AddRow(new object[] { "135-deg Seismic Hook (Cl. 7.4)", "Extension >= max(10*d_hoop, 75 mm)", string.Format(inv, "{0:0} mm for {1} mm hoops", hookExt, hoopDia) });
            summary.AddRow(new object[] { "Mid-Height Lap Splice Zone (Cl. 7.2.2)", "Central half outside lo; hoops <= 150 mm c/c; <= 50% bars spliced", string.Format(inv, "{0} columns too short for lap (use mechanical couplers)", failLap) });
            result.AddTable(summary);

            // Failures are sorted by design shear, largest first. The detail table shows at most
            // 50 of them, or, when nothing fails, the 20 columns with the highest Vu.
            var failures = rows.Where(r => !r.ShearPass || !r.SpacingPass || !r.AshPass || !r.LapZonePass).OrderByDescending(r => r.VuDesignKn).ToList();
            var view = failures.Count > 0 ? failures.Take(50).ToList() : rows.OrderByDescending(r => r.VuDesignKn).Take(20).ToList();

            var detail = new ResultTable(failures.Count > 0 ? "Non-Compliant Columns (Shear / Confinement / Lap)" : "Governing Columns (All Compliant)",
                new[] { "Story", "Column", "Section", "Vu (kN)", "Vcap (kN)", "lo (mm)", "s_max (mm)", "Ash req/prov", "Status" });
            foreach (var r in view)
            {
                detail.AddRow(new object[] {
                    r.Story, r.Column, r.SectionName,
                    r.VuDesignKn.ToString("0.0", inv),
                    r.VCapacityProvKn.ToString("0.0", inv),
                    r.LoMm.ToString("0", inv),
                    r.MaxHoopSpacingMm.ToString("0", inv),
                    string.Format(inv, "{0:0}/{1:0}", r.AshReqMm2, r.AshProvMm2),
                    r.IssueText
                });
            }
            result.AddTable(detail);

            result.AddMessage("IS 13920:2016 Cl. 7.2.2 & Cl. 7.4: Lap splices are prohibited in the end confining zones (lo) and shall be located only in the central half of column height with closed hoops at <= 150 mm c/c; use mechanical couplers for bars >= 25 mm or short columns.");
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            result.Set("inColShearTotal", total);
            result.Set("inColShearPass", passCount);
            result.Set("inColShearFail", failCount);
            result.Set("inColMaxLoMm", Math.Round(maxLo, 1));
            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including the one thrown when the force table cannot be read, becomes
            // a Failed result carrying its message.
            ctx.Log("Error in in.columnshear: " + ex.Message);
            return ControlResult.Failed("Column shear check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// This is a step lookup by fck. For example, 32 MPa falls in the 30 band and returns 3.5, and
    /// anything below 25 returns 2.8.
    /// </summary>
    private static double TauCMaxMpa(double fckMpa)
    {
        if (fckMpa >= 40.0) return 4.0;
        if (fckMpa >= 35.0) return 3.7;
        if (fckMpa >= 30.0) return 3.5;
        if (fckMpa >= 25.0) return 3.1;
        return 2.8;
    }

    /// <summary>
    /// Builds a map of concrete fck by material name, then records each frame section that reads as
    /// a rectangle or a circle. Each pass has an empty catch, so an error leaves the maps partly
    /// filled and the check continues.
    /// </summary>
    private static void ReadColumnSections(cSapModel sap, double defaultFck, Dictionary<string, SectionProps> map)
    {
        var fckByConc = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int n = 0;
            string[] mats = null;
            if (sap.PropMaterial.GetNameList(ref n, ref mats) == 0 && mats != null)
            {
                for (int i = 0; i < mats.Length; i++)
                {
                    double fc = 0.0, strainAtFc = 0.0, fcsFactor = 0.0;
                    bool lw = false; int ssType = 0, ssHysType = 0; double strainUlt = 0.0, frictionAngle = 0.0, dilatAngle = 0.0;
                    // Only materials whose concrete read succeeds with a positive fc are stored.
                    // Sections using any other material keep defaultFck.
                    if (sap.PropMaterial.GetOConcrete(mats[i], ref fc, ref lw, ref fcsFactor, ref ssType, ref ssHysType, ref strainAtFc, ref strainUlt, ref frictionAngle, ref dilatAngle, 0.0) == 0)
                    {
                        if (fc > 0.0) fckByConc[mats[i]] = fc;
                    }
                }
            }
        }
        catch { }

        try
        {
            int n = 0;
            string[] nm = null;
            if (sap.PropFrame.GetNameList(ref n, ref nm) == 0 && nm != null)
            {
                for (int i = 0; i < nm.Length; i++)
                {
                    string pn = nm[i];
                    string fileName = "", mat = "", notes = "", guid = "";
                    double t3 = 0.0, t2 = 0.0;
                    int color = 0;

                    // The rectangle read is tried first, then the circle read. A section that is
                    // neither, or has a zero dimension, is not added, so its columns are skipped
                    // in Run.
                    if (sap.PropFrame.GetRectangle(pn, ref fileName, ref mat, ref t3, ref t2, ref color, ref notes, ref guid) == 0 && t3 > 0.0 && t2 > 0.0)
                    {
                        double fck = defaultFck;
                        double matFck;
                        if (!string.IsNullOrEmpty(mat) && fckByConc.TryGetValue(mat, out matFck))
                            fck = matFck;

                        map[pn] = new SectionProps
                        {
                            Name = pn,
                            IsCircular = false,
                            WidthMm = t2,
                            DepthMm = t3,
                            FckMpa = fck
                        };
                    }
                    else if (sap.PropFrame.GetCircle(pn, ref fileName, ref mat, ref t3, ref color, ref notes, ref guid) == 0 && t3 > 0.0)
                    {
                        double fck = defaultFck;
                        double matFck;
                        if (!string.IsNullOrEmpty(mat) && fckByConc.TryGetValue(mat, out matFck))
                            fck = matFck;

                        map[pn] = new SectionProps
                        {
                            Name = pn,
                            IsCircular = true,
                            WidthMm = t3,
                            DepthMm = t3,
                            FckMpa = fck
                        };
                    }
                }
            }
        }
        catch { }
    }

    private static void ReadColumns(cSapModel sap, List<ColMeta> cols)
    {
        try
        {
            int n = 0;
            string[] names = null;
            // If the frame name list cannot be read, the method returns with no columns.
            if (sap.FrameObj.GetNameList(ref n, ref names) != 0 || names == null) return;

            for (int i = 0; i < names.Length; i++)
            {
                string fname = names[i];
                string p1 = "", p2 = "";
                if (sap.FrameObj.GetPoints(fname, ref p1, ref p2) != 0) continue;

                double x1 = 0, y1 = 0, z1 = 0;
                double x2 = 0, y2 = 0, z2 = 0;
                // Coordinates come back in the units set by Run, N-mm, so the 500 mm limit and the
                // stored heights are in mm.
                if (sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global") != 0) continue;
                if (sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global") != 0) continue;

                double zDiff = Math.Abs(z2 - z1);
                double horiz = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                // A frame counts as a column when its rise exceeds its horizontal run and is at
                // least 500 mm. A 3000 mm rise over 200 mm of run qualifies, but a frame with
                // equal rise and run does not.
                if (zDiff <= horiz || zDiff < 500.0) continue;

                string sec = "";
                string ms = "";
                // The return codes of GetSection and GetLabelFromName are not checked. An empty
                // section name makes Run skip the column, and an empty label falls back to the
                // unique name.
                sap.FrameObj.GetSection(fname, ref sec, ref ms);

                string label = "", storyLabel = "";
                sap.FrameObj.GetLabelFromName(fname, ref label, ref storyLabel);

                cols.Add(new ColMeta
                {
                    UniqueName = fname,
                    Label = string.IsNullOrEmpty(label) ? fname : label,
                    Story = storyLabel ?? "",
                    SectionName = sec ?? "",
                    ClearHeightMm = zDiff
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// A table that cannot be read fails the check; an empty one leaves the map empty, so every
    /// column later gets zero forces.
    /// </summary>
    private static void ReadColumnForces(ControlContext ctx, Dictionary<string, ColForces> map)
    {
        Table t = null;
        try { t = ctx.Etabs.GetTable("Element Forces - Columns"); }
        catch (Exception ex) { throw new InvalidOperationException("Column force table could not be read: " + ex.Message, ex); }
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        // FindColumn returns null for a header it cannot find, and every value read through a null
        // header becomes an empty string or zero.
        string cLabel = FindColumn(t, "Column", "Label", "Frame");
        string cUniqueName = FindColumn(t, "UniqueName", "Unique Name");
        string cP = FindColumn(t, "P");
        string cV2 = FindColumn(t, "V2");
        string cV3 = FindColumn(t, "V3");
        string cM2 = FindColumn(t, "M2");
        string cM3 = FindColumn(t, "M3");

        for (int r = 0; r < t.RowCount; r++)
        {
            string story = cStory != null ? t.Get(r, cStory).Trim() : "";
            string uniqueName = cUniqueName != null ? t.Get(r, cUniqueName).Trim() : "";
            string label = cLabel != null ? t.Get(r, cLabel).Trim() : "";

            double p = cP != null ? ParseDouble(t.Get(r, cP), 0.0) : 0.0;
            // Only compression is kept: a P of -850 gives 850 kN, while tension gives 0.
            double pc = p < 0.0 ? -p : 0.0;

            double v2 = cV2 != null ? Math.Abs(ParseDouble(t.Get(r, cV2), 0.0)) : 0.0;
            double v3 = cV3 != null ? Math.Abs(ParseDouble(t.Get(r, cV3), 0.0)) : 0.0;
            // Shear and moment each take the larger magnitude about either axis, so they may come
            // from different axes.
            double v = Math.Max(v2, v3);

            double m2 = cM2 != null ? Math.Abs(ParseDouble(t.Get(r, cM2), 0.0)) : 0.0;
            double m3 = cM3 != null ? Math.Abs(ParseDouble(t.Get(r, cM3), 0.0)) : 0.0;
            double m = Math.Max(m2, m3);

            // Each row updates both the unique-name key and the label key, so Run can match by
            // either one. Without a Story header, both keys start with "|".
            if (uniqueName.Length > 0) UpdateForce(map, story + "|" + uniqueName, pc, v, m);
            if (label.Length > 0) UpdateForce(map, story + "|" + label, pc, v, m);
        }
    }

    /// <summary>
    /// Creates the entry on first sight, then raises each quantity to its own maximum. The stored
    /// axial, shear and moment values therefore need not come from the same row or combination.
    /// </summary>
    private static void UpdateForce(Dictionary<string, ColForces> map, string key, double p, double v, double m)
    {
        ColForces cf;
        if (!map.TryGetValue(key, out cf)) { cf = new ColForces(); map[key] = cf; }
        if (p > cf.MaxAxialKn) cf.MaxAxialKn = p;
        if (v > cf.MaxShearKn) cf.MaxShearKn = v;
        if (m > cf.MaxMomentKnM) cf.MaxMomentKnM = m;
    }

    /// <summary>
    /// Deselects every case and combination, then selects each response combination, so load cases
    /// alone stay deselected. Any error is swallowed and the table is read with whatever selection
    /// is in place.
    /// </summary>
    private static void SelectAllForOutput(cSapModel sap)
    {
        try
        {
            sap.Results.Setup.DeselectAllCasesAndCombosForOutput();
            int n = 0;
            string[] combos = null;
            if (sap.RespCombo.GetNameList(ref n, ref combos) == 0 && combos != null)
            {
                for (int i = 0; i < combos.Length; i++)
                    sap.Results.Setup.SetComboSelectedForOutput(combos[i], true);
            }
        }
        catch { }
    }

    /// <summary>
    /// NumberStyles.Any with the invariant culture accepts group separators, exponents and currency
    /// symbols. Null, blank or unparseable text returns the fallback.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    /// <summary>
    /// The first pass returns the first candidate for which Has is true, in candidate order. The
    /// second pass returns the first header containing a candidate, ignoring case, so a short
    /// candidate such as "P" can match a longer header.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (var c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (var cand in candidates)
        {
            var match = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }
}
