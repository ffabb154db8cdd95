/*
 * Picks main reinforcement bars for concrete beams and columns and checks that they fit with
 * enough clear spacing, using steel areas from design summary tables. Run reads the settings and
 * derives cover and minimum grade from the exposure class. It switches the model to N-mm while
 * ReadSections builds a section-name map, which ReadBeamDemands and ReadColumnDemands use to
 * attach geometry to each design row; the units are then restored. SelectBeamBars and
 * SelectColumnBars try every bar in the filtered pool and prefer a fitting option with little
 * provided area. Results become a pass/fail status, summary and development-length tables, and
 * tables of the worst 35 beams and columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;

using Etabs.Sdk;
using Etabs.Plugins.In;

/// <summary>
/// Holds no instance state; all work happens in Run and static helpers.
/// </summary>
public class InRebarLayout : IControl
{
    /// <summary>
    /// Any exception from setup, reading or selection is caught at the end and turned into a failed
    /// result. Otherwise the status is fail when any beam or column option does not fit, or when
    /// the grade check fails.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // The invariant culture is used for all number formatting, so the output does not depend
        // on the machine locale.
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // 1. Read configurable parameters.
            string expRaw = ctx.GetText("ExposureClass", "Moderate");
            InExposureClass expClass = InConcrete.ParseExposure(expRaw);

            // Aggregate size is floored at 10 mm, whatever is configured.
            double fckMpa = ctx.GetNumber("FckMpa", 30.0);
            // Yield strength is picked from free text, so a setting such as "Fe 415" gives 415
            // (see ParseFy).
            double fyMpa = ParseFy(ctx.GetText("FyMpa", "500 (Fe 500D)"));
            double aggMm = Math.Max(10.0, ctx.GetNumber("MaxAggregateMm", 20.0));
            // Diameters are parsed from text and rounded to whole millimetres; text that cannot be
            // parsed falls back to the default shown.
            int stirrupDia = (int)Math.Round(ParseDouble(ctx.GetText("StirrupDiaMm", "10"), 10.0));

            int minBarDia = (int)Math.Round(ParseDouble(ctx.GetText("MinBarDiaMm", "12"), 12.0));
            int maxBarDia = (int)Math.Round(ParseDouble(ctx.GetText("MaxBarDiaMm", "25"), 25.0));
            // Reversed bounds are swapped rather than rejected, so a minimum of 25 and a maximum
            // of 12 become a range of 12 to 25.
            if (minBarDia > maxBarDia)
            {
                int swap = minBarDia; minBarDia = maxBarDia; maxBarDia = swap;
            }
            bool allowTwoLayersBeams = ctx.GetBool("AllowTwoLayersBeams", true);

            // 2. IS 456:2000 Table 5 & Table 16 concrete exposure and cover derivation.
            int minGrade = InConcrete.MinGradeForExposure(expClass);
            // The 0.1 MPa tolerance lets a configured 29.95 still pass an M30 minimum, since 29.95
            // >= 29.9.
            bool gradePass = fckMpa >= (minGrade - 0.1);

            int coverBeamMm = InConcrete.NominalCoverMm(expClass, InMemberType.Beam);
            int coverColMm = InConcrete.NominalCoverMm(expClass, InMemberType.Column);
            int coverSlabMm = InConcrete.NominalCoverMm(expClass, InMemberType.Slab);
            int coverWallMm = InConcrete.NominalCoverMm(expClass, InMemberType.ShearWall);
            int coverFootMm = InConcrete.NominalCoverMm(expClass, InMemberType.Footing);
            int coverPileCapMm = InConcrete.NominalCoverMm(expClass, InMemberType.PileCap);

            // 3. Compose bar pool filtered by configurable diameter bounds.
            var pool = InRebar.StandardBars.Where(b => b.DiaMm >= minBarDia && b.DiaMm <= maxBarDia).ToList();
            // If no standard bar lies within the bounds, a 16 mm bar is used on its own even if it
            // falls outside them, so selection always has at least one candidate.
            if (pool.Count == 0)
            {
                pool.Add(new InRebarSpec(16));
            }

            // 4. Save current model units and switch to N-mm.
            cSapModel sap = ctx.Etabs.SapModel;
            // Units are saved first so the finally block can restore them even if a read throws.
            // Section dimensions from the property calls then arrive in millimetres.
            eUnits savedUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.N_mm_C);

            Dictionary<string, SectionGeom> secMap = new Dictionary<string, SectionGeom>(StringComparer.OrdinalIgnoreCase);
            List<BeamRec> beams = new List<BeamRec>();
            List<ColRec> cols = new List<ColRec>();

            try
            {
                // ReadSections must run first, because both demand readers drop any row whose
                // section name is not in secMap.
                ReadSections(sap, secMap);
                ReadBeamDemands(ctx, secMap, beams);
                ReadColumnDemands(ctx, secMap, cols);
            }
            finally
            {
                sap.SetPresentUnits(savedUnits);
            }

            // 5. Perform maximum bar selection sweep sequentially (beams, then columns) and measure total congestion.
            int beamFail = 0;
            foreach (BeamRec b in beams)
            {
                // A zero or negative demand leaves the option null, and a null option is treated
                // as fitting everywhere below.
                if (b.AsTopMm2 > 0) b.TopOpt = SelectBeamBars(b.AsTopMm2, b.WidthMm, coverBeamMm, stirrupDia, aggMm, allowTwoLayersBeams, pool);
                if (b.AsBotMm2 > 0) b.BotOpt = SelectBeamBars(b.AsBotMm2, b.WidthMm, coverBeamMm, stirrupDia, aggMm, allowTwoLayersBeams, pool);

                // A beam counts once even if both its top and bottom fail.
                if ((b.TopOpt != null && !b.TopOpt.Fits) || (b.BotOpt != null && !b.BotOpt.Fits))
                {
                    beamFail++;
                }
            }

            int colFail = 0;
            foreach (ColRec c in cols)
            {
                if (c.AsReqMm2 > 0)
                {
                    c.Opt = SelectColumnBars(c.AsReqMm2, c.WidthMm, c.DepthMm, c.IsCircular, coverColMm, stirrupDia, aggMm, pool);
                    if (c.Opt != null && !c.Opt.Fits) colFail++;
                }
            }

            // A failed grade check adds one, so the status can fail with no congestion at all; the
            // message text reports only member failures.
            int totalFail = beamFail + colFail + (gradePass ? 0 : 1);

            ControlResult result = ControlResult.Ok(string.Format(inv, "IS 1786 / IS 456 Rebar Layout ({0} exposure, M{1:0}, Fe {2:0}): {3} beams ({4} congestion issues), {5} columns ({6} congestion issues). Min cover: Beam {7} mm, Column {8} mm.",
                expClass, fckMpa, fyMpa, beams.Count, beamFail, cols.Count, colFail, coverBeamMm, coverColMm));
            result.Set("Status", totalFail > 0 ? "fail" : "pass");

            // 6. Summary table: IS 456 Table 5 & Table 16 Cover and Exposure requirements.
            var summaryTable = new ResultTable("IS 456:2000 Table 5 & Table 16 — Exposure Class, Min Grade & Nominal Cover", new[] { "Member / Parameter", "IS 456 Requirement", "Project Value" });
            summaryTable.AddRow("Exposure Class", "IS 456 Table 3", expClass.ToString());
            summaryTable.AddRow("Minimum Concrete Grade", string.Format(inv, "M{0} (Table 5)", minGrade), string.Format(inv, "M{0:0} ({1})", fckMpa, gradePass ? "PASS" : "FAIL"));
            summaryTable.AddRow("Slab Nominal Cover", "Table 16 / Cl. 26.4.2", coverSlabMm + " mm");
            summaryTable.AddRow("Beam Nominal Cover", "Table 16 / Cl. 26.4.2", coverBeamMm + " mm");
            summaryTable.AddRow("Column Nominal Cover", "Table 16 / Cl. 26.4.2", coverColMm + " mm");
            summaryTable.AddRow("Shear Wall Nominal Cover", "Table 16 / Cl. 26.4.2", coverWallMm + " mm");
            summaryTable.AddRow("Footing / Pile Cap Cover", "Cl. 26.4.2.2", coverFootMm + " mm / " + coverPileCapMm + " mm");
            // Shows the same max(bar diameter, aggregate + 5) limit that both selectors use for
            // clear spacing.
            summaryTable.AddRow("Min Horizontal Clear Spacing", "Cl. 26.3.2: max(db, h_agg + 5 mm)", string.Format(inv, "max(db, {0:0} mm)", aggMm + 5.0));
            result.AddTable(summaryTable);

            // 7. Development Length Ld and Lap Splice Length Table (IS 456:2000 Cl. 26.2.1 & SP:34 & IS 1786:2008 Table 2).
            var ldTable = new ResultTable(string.Format(inv, "IS 1786 & IS 456 Cl. 26.2.1 — Development Length Ld & Lap Splice Table (M{0:0}, Fe {1:0})", fckMpa, fyMpa),
                new[] { "Bar Dia (mm)", "Area (mm2)", "Unit Wt (kg/m)", "Ld Tension (mm)", "Ld Comp (mm)", "Flexural Lap (mm)", "Comp Lap (mm)", "135-deg Hook (mm)" });

            // Lists every standard bar, not only the filtered pool, so this table does not depend
            // on the diameter bounds.
            for (int i = 0; i < InRebar.StandardBars.Length; i++)
            {
                InRebarSpec b = InRebar.StandardBars[i];
                double ldTens = InRebar.DevelopmentLengthTensionMm(b.DiaMm, fckMpa, fyMpa);
                double ldComp = InRebar.DevelopmentLengthCompressionMm(b.DiaMm, fckMpa, fyMpa);
                // Example: if Ld for a 16 mm bar came out at 750 mm, the flexural lap is max(750,
                // 480) = 750 mm.
                double lapTens = Math.Max(ldTens, 30.0 * b.DiaMm); // IS 456:2000 Cl. 26.2.5.1
                double lapComp = Math.Max(ldComp, 24.0 * b.DiaMm); // SP:34: Comp Lap = max(Ldc, 24*d)
                double hookExt = InRebar.SeismicHookExtensionMm(b.DiaMm); // IS 13920:2016 Cl. 7.1

                ldTable.AddRow(b.DiaMm + " mm", b.AreaMm2.ToString("0.0", inv), b.WeightKgPerM.ToString("0.000", inv), ldTens.ToString("0", inv), ldComp.ToString("0", inv), lapTens.ToString("0", inv), lapComp.ToString("0", inv), hookExt.ToString("0", inv));
            }
            result.AddTable(ldTable);

            // 8. Detailed Beam TMT Bar Layout selection table.
            if (beams.Count > 0)
            {
                // Failing beams sort first (key 1 before 0), then by the larger of top and bottom
                // demand. Only the first 35 are listed, while the counts above cover all beams.
                List<BeamRec> sortedBeams = beams.OrderByDescending(b => (b.TopOpt == null || b.TopOpt.Fits) && (b.BotOpt == null || b.BotOpt.Fits) ? 0 : 1)
                                                 .ThenByDescending(b => Math.Max(b.AsTopMm2, b.AsBotMm2))
                                                 .Take(35).ToList();
                var beamBarTable = new ResultTable("Beam TMT Bar Selection & Clear Spacing Check (IS 456 Cl. 26.3.2)", new[] { "Story", "Beam", "b x D (mm)", "AsTop (mm2)", "Top Bars", "AsBot (mm2)", "Bot Bars", "Status" });
                foreach (BeamRec b in sortedBeams)
                {
                    bool isFit = (b.TopOpt == null || b.TopOpt.Fits) && (b.BotOpt == null || b.BotOpt.Fits);
                    beamBarTable.AddRow(b.Story, b.Label, string.Format(inv, "{0:0}x{1:0}", b.WidthMm, b.DepthMm), b.AsTopMm2.ToString("0", inv), FormatOption(b.TopOpt, inv), b.AsBotMm2.ToString("0", inv), FormatOption(b.BotOpt, inv), isFit ? "PASS" : "FAIL (clear spacing)");
                }
                result.AddTable(beamBarTable);
            }

            // 9. Detailed Column TMT Bar Layout selection table.
            if (cols.Count > 0)
            {
                // Same ordering as the beam table: failures first, then the largest required area,
                // capped at 35 rows.
                List<ColRec> sortedCols = cols.OrderByDescending(c => (c.Opt == null || c.Opt.Fits) ? 0 : 1).ThenByDescending(c => c.AsReqMm2).Take(35).ToList();
                var colBarTable = new ResultTable("Column TMT Bar Selection & Clear Spacing Check (IS 456 Cl. 26.3.2)", new[] { "Story", "Column", "Section (mm)", "AsReq (mm2)", "Selected Bars", "Clear Spacing (mm)", "Status" });
                foreach (ColRec c in sortedCols)
                {
                    string dim = c.IsCircular ? string.Format(inv, "D{0:0}", c.DepthMm) : string.Format(inv, "{0:0}x{1:0}", c.WidthMm, c.DepthMm);
                    bool isFit = (c.Opt == null || c.Opt.Fits);
                    // The clear spacing shown is the gap between bars around the core perimeter,
                    // as computed in SelectColumnBars.
                    colBarTable.AddRow(c.Story, c.Label, dim, c.AsReqMm2.ToString("0", inv), FormatOption(c.Opt, inv), c.Opt != null ? c.Opt.ClearSpacingMm.ToString("0.0", inv) : "-", isFit ? "PASS" : "FAIL (congested)");
                }
                result.AddTable(colBarTable);
            }

            result.AddMessage("IS 456:2000 Cl. 26.2.5.1: For direct tension members, lap length = max(2*Ld, 30*d); stagger splices so <= 50% of bars are lapped at one section. Use mechanical couplers for bars >= 25 mm in seismic zones.");
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
            // The counts are also stored as named values alongside Status.
            result.Set("inRebarBeamCount", beams.Count);
            result.Set("inRebarBeamFail", beamFail);
            result.Set("inRebarColCount", cols.Count);
            result.Set("inRebarColFail", colFail);

            return result;
        }
        catch (Exception ex)
        {
            // Both the log line and the failed result carry only the exception message.
            ctx.Log("Error in in.rebarlayout: " + ex.Message);
            return ControlResult.Failed("Rebar layout check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Renders bar count, "T" and diameter, adding a layer tag only when there is more than one
    /// layer. For example, 6 bars of 16 mm in two layers with 1206 mm2 provided gives "6-T16 (2L)
    /// (1206 mm2)". A null option shows a dash.
    /// </summary>
    private static string FormatOption(BarLayoutOption opt, CultureInfo inv)
    {
        if (opt == null) return "-";
        string layerStr = opt.Layers > 1 ? string.Format(inv, " ({0}L)", opt.Layers) : "";
        return string.Format(inv, "{0}-T{1}{2} ({3:0} mm2)", opt.Count, opt.Bar.DiaMm, layerStr, opt.ProvidedAreaMm2);
    }

    /// <summary>
    /// For each pool bar, takes the fewest bars that cover asReq (at least two). It tries one
    /// layer, then two if allowed, and stops at the first layer count that fits. A fitting option
    /// replaces the current best only if it uses fewer layers, or the same number of layers with
    /// strictly less area. If nothing fits, the least-area option overall is returned with Fits
    /// false, so callers report congestion.
    /// </summary>
    private static BarLayoutOption SelectBeamBars(double asReq, double widthMm, double coverMm, int stirrupDia, double maxAgg, bool allowTwoLayers, List<InRebarSpec> pool)
    {
        // This is the width between stirrups, floored at 40 mm. Example: a 300 mm wide beam with
        // 25 mm cover and 10 mm stirrups gives 300 - 50 - 20 = 230 mm.
        double effectiveWidth = Math.Max(40.0, widthMm - 2.0 * coverMm - 2.0 * stirrupDia);
        BarLayoutOption bestFit = null;
        BarLayoutOption bestAny = null;

        foreach (var bar in pool)
        {
            // Example: 1000 mm2 required with a bar of 314 mm2 gives ceil(3.18) = 4 bars.
            int n = Math.Max(2, (int)Math.Ceiling(asReq / bar.AreaMm2));
            double minSpacing = Math.Max((double)bar.DiaMm, maxAgg + 5.0);

            int maxLayers = allowTwoLayers ? 2 : 1;
            for (int L = 1; L <= maxLayers; L++)
            {
                // Bars are split as evenly as possible across L layers, and the fullest layer
                // governs spacing; 5 bars in two layers gives 3 per layer.
                int countPerLayer = (int)Math.Ceiling((double)n / L);
                if (countPerLayer < 2) countPerLayer = 2;

                // This is the gap between adjacent bars across the effective width. Four 20 mm
                // bars in 230 mm give (230 - 80) / 3 = 50 mm, which passes a 25 mm minimum.
                double clearSpacing = (countPerLayer > 1) ? (effectiveWidth - countPerLayer * bar.DiaMm) / (countPerLayer - 1) : effectiveWidth;
                // The 0.1 mm tolerance absorbs rounding in the spacing arithmetic.
                bool fits = clearSpacing >= (minSpacing - 0.1);

                var opt = new BarLayoutOption
                {
                    Bar = bar,
                    Count = n,
                    Layers = L,
                    ProvidedAreaMm2 = n * bar.AreaMm2,
                    ClearSpacingMm = clearSpacing,
                    MinSpacingMm = minSpacing,
                    Fits = fits
                };

                // On a tie the earlier option is kept, since only a strictly smaller area replaces
                // it.
                if (bestAny == null || opt.ProvidedAreaMm2 < bestAny.ProvidedAreaMm2)
                {
                    bestAny = opt;
                }

                if (fits)
                {
                    // The break ends the layer loop at the first fit, so a two-layer option is
                    // reached only when one layer did not fit for that bar.
                    if (bestFit != null && (opt.Layers > bestFit.Layers || (opt.Layers == bestFit.Layers && opt.ProvidedAreaMm2 >= bestFit.ProvidedAreaMm2)))
                    {
                        break; // Keep existing bestFit (fewer layers, then less area)
                    }
                    else
                    {
                        bestFit = opt;
                        break;
                    }
                }
            }
        }
        return bestFit != null ? bestFit : bestAny;
    }

    /// <summary>
    /// Spreads bars in a single ring around a core inset by cover, tie and a further 20 mm. Each
    /// pool bar gives exactly one option. The fitting option with strictly least area wins; if none
    /// fits, the least-area option overall is returned.
    /// </summary>
    private static BarLayoutOption SelectColumnBars(double asReq, double bMm, double dMm, bool isCircle, double coverMm, int tieDia, double maxAgg, List<InRebarSpec> pool)
    {
        double periMm;
        if (isCircle)
        {
            // The core diameter is floored at 80 mm, and the perimeter is pi times this diameter.
            double dc = Math.Max(80.0, dMm - 2.0 * coverMm - 2.0 * tieDia - 20.0);
            periMm = Math.PI * dc;
        }
        else
        {
            // Example: a 450 x 450 column with 40 mm cover and 10 mm ties gives 450 - 80 - 20 - 20
            // = 330 mm each way, a 1320 mm perimeter.
            double bc = Math.Max(60.0, bMm - 2.0 * coverMm - 2.0 * tieDia - 20.0);
            double dc = Math.Max(60.0, dMm - 2.0 * coverMm - 2.0 * tieDia - 20.0);
            periMm = 2.0 * (bc + dc);
        }

        // At least six bars are used in circular columns and four in rectangular ones.
        int minBars = isCircle ? 6 : 4;
        BarLayoutOption bestFit = null;
        BarLayoutOption bestAny = null;

        foreach (var bar in pool)
        {
            int n = Math.Max(minBars, (int)Math.Ceiling(asReq / bar.AreaMm2));
            // An odd count rounds up to the next even number, so 9 becomes 10.
            if (!isCircle && n % 2 != 0) n++; // Keep even count for rectangular columns

            double minSpacing = Math.Max((double)bar.DiaMm, maxAgg + 5.0);
            // Around a closed loop the number of gaps equals the number of bars, so the free
            // length is divided by n. Ten 16 mm bars on 1320 mm give (1320 - 160) / 10 = 116 mm.
            double clearSpacing = (periMm - n * bar.DiaMm) / n;
            bool fits = clearSpacing >= (minSpacing - 0.1);

            var opt = new BarLayoutOption
            {
                Bar = bar,
                Count = n,
                Layers = 1,
                ProvidedAreaMm2 = n * bar.AreaMm2,
                ClearSpacingMm = clearSpacing,
                MinSpacingMm = minSpacing,
                Fits = fits
            };

            if (bestAny == null || opt.ProvidedAreaMm2 < bestAny.ProvidedAreaMm2)
            {
                bestAny = opt;
            }

            if (fits)
            {
                if (bestFit == null || opt.ProvidedAreaMm2 < bestFit.ProvidedAreaMm2)
                {
                    bestFit = opt;
                }
            }
        }
        return bestFit != null ? bestFit : bestAny;
    }

    /// <summary>
    /// Uses a substring test: text containing 550 gives 550, otherwise text containing 415 gives
    /// 415, and blank or any other text gives 500. The 550 test runs first.
    /// </summary>
    private static double ParseFy(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 500.0;
        if (raw.Contains("550")) return 550.0;
        if (raw.Contains("415")) return 415.0;
        return 500.0;
    }

    /// <summary>
    /// Stores dimensions in mm, as read while N-mm units are active. A circular section stores its
    /// diameter as both width and depth.
    /// </summary>
    private sealed class SectionGeom
    {
        public string Name;
        public bool IsCircular;
        public double WidthMm;
        public double DepthMm;
    }

    /// <summary>
    /// Holds one candidate arrangement. Count is the total number of bars across all layers, and
    /// ProvidedAreaMm2 is Count times the bar area. ClearSpacingMm is for the fullest layer in
    /// beams, or around the perimeter in columns.
    /// </summary>
    private sealed class BarLayoutOption
    {
        public InRebarSpec Bar;
        public int Count;
        public int Layers;
        public double ProvidedAreaMm2;
        public double ClearSpacingMm;
        public double MinSpacingMm;
        public bool Fits;
    }

    /// <summary>
    /// Holds one beam per story and unique name (or label). The As values keep the largest demand
    /// across its table rows, and each option stays null while its demand is zero.
    /// </summary>
    private sealed class BeamRec
    {
        public string Story;
        public string Label;
        public string Section;
        public double WidthMm;
        public double DepthMm;
        public double AsTopMm2;
        public double AsBotMm2;
        public BarLayoutOption TopOpt;
        public BarLayoutOption BotOpt;
    }

    /// <summary>
    /// Holds one column per story and unique name (or label), with the largest required area seen
    /// across its rows.
    /// </summary>
    private sealed class ColRec
    {
        public string Story;
        public string Label;
        public string Section;
        public bool IsCircular;
        public double WidthMm;
        public double DepthMm;
        public double AsReqMm2;
        public BarLayoutOption Opt;
    }

    /// <summary>
    /// Tries each frame section first as a rectangle, then as a circle. Sections that are neither,
    /// or that have non-positive dimensions, are left out, and so are their beams and columns. Any
    /// exception stops reading silently and keeps the sections read so far. A failed name list
    /// leaves the map empty.
    /// </summary>
    private static void ReadSections(cSapModel sap, Dictionary<string, SectionGeom> map)
    {
        try
        {
            int count = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref count, ref names) != 0 || names == null) return;

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                string fileName = "", matProp = "", notes = "", guid = "";
                double h = 0.0, b = 0.0;
                int color = 0;

                // The rectangle call returns depth into h and width into b, which map to DepthMm
                // and WidthMm.
                int ret = sap.PropFrame.GetRectangle(name, ref fileName, ref matProp, ref h, ref b, ref color, ref notes, ref guid);
                if (ret == 0 && h > 0.0 && b > 0.0)
                {
                    map[name] = new SectionGeom { Name = name, IsCircular = false, WidthMm = b, DepthMm = h };
                    continue;
                }

                ret = sap.PropFrame.GetCircle(name, ref fileName, ref matProp, ref h, ref color, ref notes, ref guid);
                if (ret == 0 && h > 0.0)
                {
                    map[name] = new SectionGeom { Name = name, IsCircular = true, WidthMm = h, DepthMm = h };
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Collapses the design summary rows, which can be several per member, into one record per
    /// story and member, keeping the largest top and bottom steel areas. Section and geometry come
    /// from the first accepted row for each key.
    /// </summary>
    private static void ReadBeamDemands(ControlContext ctx, Dictionary<string, SectionGeom> sections, List<BeamRec> list)
    {
        Etabs.Sdk.Table t = FindTableByPrefix(ctx, "Concrete Beam Design Summary");
        if (t == null || t.RowCount == 0) return;

        string colStory = FindColumn(t, "Story");
        string colLabel = FindColumn(t, "Label");
        string colUnique = FindColumn(t, "UniqueName", "Unique Name");
        string colSection = FindColumn(t, "DesignSect", "Design Section", "Section");
        string colAsTop = FindColumn(t, "AsTop", "As Top");
        string colAsBot = FindColumn(t, "AsBot", "As Bot");

        // Without either steel-area column there is nothing to select, so no beams are added.
        if (colAsTop == null && colAsBot == null) return;

        var map = new Dictionary<string, BeamRec>(StringComparer.OrdinalIgnoreCase);
        for (int r = 0; r < t.RowCount; r++)
        {
            string story = colStory != null ? t.Get(r, colStory).Trim() : "";
            string label = colLabel != null ? t.Get(r, colLabel).Trim() : "";
            string unique = colUnique != null ? t.Get(r, colUnique).Trim() : "";
            string section = colSection != null ? t.Get(r, colSection).Trim() : "";

            // The unique name is preferred over the label. The key is "|" only when the story,
            // unique name and label are all blank, and such rows are skipped.
            string key = story + "|" + (unique.Length > 0 ? unique : label);
            if (key == "|") continue;

            SectionGeom geom;
            // Rows whose section was not mapped by ReadSections are dropped without notice.
            if (!sections.TryGetValue(section, out geom)) continue;

            // Blank cells, or cells that cannot be parsed, count as zero demand.
            double asTop = colAsTop != null ? ParseDouble(t.Get(r, colAsTop), 0.0) : 0.0;
            double asBot = colAsBot != null ? ParseDouble(t.Get(r, colAsBot), 0.0) : 0.0;

            BeamRec rec;
            if (!map.TryGetValue(key, out rec))
            {
                rec = new BeamRec
                {
                    Story = story,
                    Label = label.Length > 0 ? label : unique,
                    Section = section,
                    WidthMm = geom.WidthMm,
                    DepthMm = geom.DepthMm,
                    AsTopMm2 = asTop,
                    AsBotMm2 = asBot
                };
                map[key] = rec;
            }
            else
            {
                if (asTop > rec.AsTopMm2) rec.AsTopMm2 = asTop;
                if (asBot > rec.AsBotMm2) rec.AsBotMm2 = asBot;
            }
        }
        // Records come out in dictionary order; Run sorts them only for display.
        list.AddRange(map.Values);
    }

    /// <summary>
    /// Uses the same keying and maximum envelope as ReadBeamDemands, but with a single
    /// required-area column, which must be present.
    /// </summary>
    private static void ReadColumnDemands(ControlContext ctx, Dictionary<string, SectionGeom> sections, List<ColRec> list)
    {
        Etabs.Sdk.Table t = FindTableByPrefix(ctx, "Concrete Column Design Summary");
        if (t == null || t.RowCount == 0) return;

        string colStory = FindColumn(t, "Story");
        string colLabel = FindColumn(t, "Label");
        string colUnique = FindColumn(t, "UniqueName", "Unique Name");
        string colSection = FindColumn(t, "DesignSect", "Design Section", "Section");
        // Exact "As" is tried first; if it is absent, the substring pass matches any header
        // containing those letters, case ignored.
        string colAs = FindColumn(t, "As", "Rebar Area");

        if (colAs == null) return;

        var map = new Dictionary<string, ColRec>(StringComparer.OrdinalIgnoreCase);
        for (int r = 0; r < t.RowCount; r++)
        {
            string story = colStory != null ? t.Get(r, colStory).Trim() : "";
            string label = colLabel != null ? t.Get(r, colLabel).Trim() : "";
            string unique = colUnique != null ? t.Get(r, colUnique).Trim() : "";
            string section = colSection != null ? t.Get(r, colSection).Trim() : "";

            string key = story + "|" + (unique.Length > 0 ? unique : label);
            if (key == "|") continue;

            SectionGeom geom;
            if (!sections.TryGetValue(section, out geom)) continue;

            double asReq = ParseDouble(t.Get(r, colAs), 0.0);

            ColRec rec;
            if (!map.TryGetValue(key, out rec))
            {
                rec = new ColRec
                {
                    Story = story,
                    Label = label.Length > 0 ? label : unique,
                    Section = section,
                    IsCircular = geom.IsCircular,
                    WidthMm = geom.WidthMm,
                    DepthMm = geom.DepthMm,
                    AsReqMm2 = asReq
                };
                map[key] = rec;
            }
            else
            {
                if (asReq > rec.AsReqMm2) rec.AsReqMm2 = asReq;
            }
        }
        list.AddRange(map.Values);
    }

    /// <summary>
    /// Matches the text anywhere in a table name, case ignored. Names that also contain "IS 456"
    /// are tried first, and the stable sort keeps the original order among the rest. The first
    /// table that loads with rows wins; tables that throw are skipped, and null is returned when
    /// none qualifies.
    /// </summary>
    private static Etabs.Sdk.Table FindTableByPrefix(ControlContext ctx, string prefix)
    {
        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                var ranked = names.Where(n => n != null && n.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0)
                                  .OrderByDescending(n => n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : 0)
                                  .ToList();
                foreach (string n in ranked)
                {
                    try
                    {
                        Etabs.Sdk.Table t = ctx.Etabs.GetTable(n);
                        if (t != null && t.RowCount > 0) return t;
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Accepts any number style in the invariant culture, so "1,250.5" parses as 1250.5. Blank
    /// text, or text that cannot be parsed, gives the fallback.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        if (double.TryParse(text.Trim(), System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    /// <summary>
    /// Works in two passes: an exact match via Has for each candidate in order, then the first
    /// header containing a candidate, case ignored. Earlier candidates win within each pass, and
    /// null is returned when nothing matches.
    /// </summary>
    private static string FindColumn(Etabs.Sdk.Table t, params string[] candidates)
    {
        foreach (string cand in candidates) if (t.Has(cand)) return cand;
        foreach (string cand in candidates)
        {
            string hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
