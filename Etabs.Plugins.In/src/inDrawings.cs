/*
 * Reads stories, base reactions, frame sections and concrete design tables from a live ETABS model
 * through the SDK, turns them into column, beam, shear wall, slab and foundation schedule rows,
 * and fills any category left empty with fixed template rows. Run drives one fixed order:
 * metadata, output folder, live read, foundation sizing from the largest base reaction, built-up
 * area, bar bending rows, then quantity totals, because each step reads the lists the earlier
 * steps filled. The same lists feed six ASCII DXF sheets, built by the nested DxfWriter, and one
 * HTML package. The totals come back as result tables and keyed values, and one ProjectMeta
 * instance is shared and updated along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Etabs.Plugins.In;
using Etabs.Sdk;

/// <summary>
/// Indian GFC Structural Drawing & IS 2502 BBS Plugin
/// Indian Standards referenced:
///   - IS 456:2000 (Plain and Reinforced Concrete) with Amendments 1-5
///   - IS 1893 (Part 1):2016 (Seismic Design)
///   - IS 13920:2016 (Ductile Detailing of Beams, Columns, Shear Walls)
///   - IS 875 (Part 3):2015 (Wind Loads)
///   - IS 1786:2008 (Grade Fe 500D TMT Bars)
///   - IS 2502:1963 (Code of Practice for Bending and Fixing of Bars)
///   - SP 34:1987 (Handbook on Structural Drawing)
///   - IS 16700:2023 (Tall Buildings)
///   - IS 2911 (Part 1): Pile Foundations
/// </summary>
public class InDrawings : IControl
{
    /// <summary>
    /// Invariant culture keeps every number written to DXF, HTML and the result tables in the same
    /// format, with a dot as the decimal separator, whatever the regional settings of the machine.
    /// The DXF and HTML parsers downstream need that fixed format.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Runs the whole pipeline in one pass and returns a single ControlResult. Any exception from
    /// any step, including the file writes, lands in the catch and becomes a failed result that
    /// carries only the message. Sheets written before the failure stay on disk, because nothing
    /// here deletes them.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        try
        {
            // ======================================================
            // 1. BUILD PROJECT METADATA & RESOLVE INDIAN CODES
            // ======================================================
            ProjectMeta meta = BuildProjectMeta(ctx);

            // ======================================================
            // 2. RESOLVE OUTPUT DIRECTORY
            // ======================================================
            string outDir = ResolveOutputDirectory(ctx);
            // CreateDirectory does nothing when the folder already exists. A user-chosen output
            // folder is therefore reused, and the fixed-name sheets written below replace any
            // earlier files of the same name in it.
            Directory.CreateDirectory(outDir);

            // ======================================================
            // 3. EXTRACT LIVE ETABS DATA (Stories, Rebar, Reactions)
            // ======================================================
            var stories = new List<StoryInfo>();
            // These lists start empty and are filled by reference inside ReadLiveEtabsData. Slabs
            // are only ever filled there by the template step, since no live slab table is read.
            // Foundations stay empty until BuildFoundationSchedule runs.
            var centerlines = new List<CenterlinePoint>();
            var columns = new List<ColumnCell>();
            var beams = new List<BeamRow>();
            var slabs = new List<SlabRow>();
            var walls = new List<ShearWallRow>();
            var foundations = new List<FoundationRow>();

            // The live counts are captured inside the read step before templates are appended, so
            // they report only rows taken from design tables. They stay zero when no model is
            // attached.
            int liveColCount = 0, liveBeamCount = 0, liveWallCount = 0;
            double maxBaseFzKn = 0.0, maxBaseShearKn = 0.0;

            ReadLiveEtabsData(ctx, meta, stories, centerlines, columns, beams, slabs, walls,
                out liveColCount, out liveBeamCount, out liveWallCount, out maxBaseFzKn, out maxBaseShearKn);

            // Estimate footing/pile cap loads from reactions
            BuildFoundationSchedule(meta, columns, walls, centerlines, maxBaseFzKn, maxBaseShearKn, foundations);

            // Estimate built-up area from centerlines if user left it 0
            if (meta.BuiltUpAreaSqFt <= 0)
            {
                // When the user gave no area, the area is estimated as footprint times story
                // count, with at least one story. Example: the template grid spans 15 m by 9 m,
                // giving 135 m²; with six template stories that is 810 m², or about 8,719 sq ft.
                double footprintM2 = EstimateFootprintSqM(centerlines, columns);
                int floorsEst = Math.Max(1, stories.Count);
                meta.BuiltUpAreaSqM = footprintM2 * floorsEst;
                // The factor converts square metres to square feet. Both units are kept on meta
                // because the DXF intensity note prints them side by side.
                meta.BuiltUpAreaSqFt = meta.BuiltUpAreaSqM * 10.763910;
            }
            else
            {
                // A user-supplied square-foot area wins, and only the metric value is derived from
                // it. In this branch the story count and footprint play no part.
                meta.BuiltUpAreaSqM = meta.BuiltUpAreaSqFt / 10.763910;
            }

            // ======================================================
            // 4. GENERATE IS 2502 BBS RECORDS (Exact Bend Deductions)
            // ======================================================
            var bbsRows = BuildIs2502Bbs(meta, columns, beams, slabs, walls, foundations);

            // ======================================================
            // 5. BUILD BOQ & STEEL INTENSITY
            // ======================================================
            var boqRows = BuildBoq(meta, columns, beams, slabs, walls, foundations, bbsRows);
            // The grand totals are plain sums over the five BOQ element rows. Every later table,
            // message and keyed value reads these two numbers, not the per-element rows.
            double totalConcreteM3 = boqRows.Sum(r => r.ConcreteM3);
            double totalSteelKg = boqRows.Sum(r => r.SteelKg);
            double totalSteelMt = totalSteelKg / 1000.0;
            // Intensity is reported only when the area exceeds one square foot. This keeps a zero
            // or near-zero area from producing an infinite or meaningless kg/sq.ft figure.
            double steelKgPerSqFt = (meta.BuiltUpAreaSqFt > 1.0) ? (totalSteelKg / meta.BuiltUpAreaSqFt) : 0.0;

            // ======================================================
            // 6. WRITE ALL 6 INDIAN GFC DXF SHEETS & HTML COMPANION
            // ======================================================
            string path1 = Path.Combine(outDir, "S001-General-Notes-SP34.dxf");
            // The sheet file names are fixed, not stamped per run. A second run into the same
            // explicit output folder overwrites the previous set, and only the auto-named folder
            // is unique per second.
            string path2 = Path.Combine(outDir, "S101-Centerline-Foundation-PileCap.dxf");
            string path3 = Path.Combine(outDir, "S102-Column-Schedule.dxf");
            string path4 = Path.Combine(outDir, "S103-Beam-Schedule-Elevations.dxf");
            string path5 = Path.Combine(outDir, "S104-Slab-ShearWall-Schedule.dxf");
            string path6 = Path.Combine(outDir, "S105-BBS-IS2502-BOQ.dxf");
            string pathHtml = Path.Combine(outDir, "IN-GFC-Schedules-BBS.html");

            // Each Build method returns the complete DXF text for one A1-size sheet.
            // WriteAsciiFile then encodes it as ASCII, which is why every text string first passes
            // through DxfWriter's ASCII sanitizer.
            WriteAsciiFile(path1, BuildS001GeneralNotesDxf(meta, stories));
            WriteAsciiFile(path2, BuildS101CenterlineFoundationDxf(meta, centerlines, foundations));
            WriteAsciiFile(path3, BuildS102ColumnScheduleDxf(meta, stories, columns));
            WriteAsciiFile(path4, BuildS103BeamScheduleElevationsDxf(meta, beams));
            WriteAsciiFile(path5, BuildS104SlabShearWallDxf(meta, slabs, walls));
            WriteAsciiFile(path6, BuildS105BbsBoqDxf(meta, bbsRows, boqRows, totalConcreteM3, totalSteelKg, steelKgPerSqFt));

            // The HTML package lists the full BBS and larger row counts than the DXF sheets, whose
            // tables are capped by page space. It is written as UTF-8 without a byte-order mark,
            // matching the charset meta tag in its head.
            string htmlContent = BuildUnifiedHtmlPackage(meta, stories, centerlines, columns, beams, slabs, walls, foundations, bbsRows, boqRows, totalConcreteM3, totalSteelKg, steelKgPerSqFt);
            File.WriteAllText(pathHtml, htmlContent, new UTF8Encoding(false));

            ctx.Log("Generated 6 Indian GFC ASCII DXF sheets (S001-S105) and IN-GFC-Schedules-BBS.html in: " + outDir);

            // ======================================================
            // 7. BUILD ETABS RESULT TABLES
            // ======================================================
            var resultTable = new ResultTable(
                "Generated Indian GFC Structural Drawings & IS 2502 BBS Deliverables",
                new[] { "Sheet / Deliverable", "File", "Content Summary", "Size (KB)" });

            // AddFileRow reads the size of each file from disk. These rows must therefore come
            // after the writes above, or they would report 0.0 KB.
            AddFileRow(resultTable, "S001", path1, "BIS General Notes, IS 456 Table 16 Cover, Ld & Lap Splice Table, IS 13920 135-deg Seismic Hooks");
            AddFileRow(resultTable, "S101", path2, string.Format(Inv, "{0} column centerlines + {1} Footing / Raft / Pile Cap types (IS 2911)", centerlines.Count, foundations.Count));
            AddFileRow(resultTable, "S102", path3, string.Format(Inv, "{0} column schedule entries (Mark x Floor matrix, ties, lo confinement)", columns.Count));
            AddFileRow(resultTable, "S103", path4, string.Format(Inv, "{0} beam schedule entries + SP 34 longitudinal elevation (L-section) curtailment", beams.Count));
            AddFileRow(resultTable, "S104", path5, string.Format(Inv, "{0} slab types + {1} shear wall & IS 13920 Cl. 10.4 boundary element entries", slabs.Count, walls.Count));
            // MT is kg divided by 1000, and the intensity figure is the same value that is stored
            // under the inSteelKgPerSqFt key below.
            AddFileRow(resultTable, "S105", path6, string.Format(Inv, "{0} IS 2502 BBS rows + Concrete ({1:0.0} m3) & Steel ({2:0.00} MT | {3:0.00} kg/sq.ft) BOQ", bbsRows.Count, totalConcreteM3, totalSteelMt, steelKgPerSqFt));
            AddFileRow(resultTable, "HTML", pathHtml, "Unified printable Indian GFC schedule, BBS & BOQ package (all sheets)");

            var boqTable = new ResultTable(
                "Concrete (m3) & Steel (MT) BOQ Summary (IS 2502 / SP 34)",
                new[] { "Structural Element", "Grade", "Concrete (m3)", "Steel (kg)", "Steel (MT)", "Ratio (kg/m3)" });

            // One row per structural element group, in the fixed order BuildBoq creates them. Each
            // row's kg/m3 ratio comes from BoqRow's guarded property.
            foreach (var row in boqRows)
            {
                boqTable.AddRow(new object[] {
                    row.Element,
                    row.ConcreteGrade,
                    row.ConcreteM3.ToString("0.0", Inv),
                    row.SteelKg.ToString("0.0", Inv),
                    row.SteelMt.ToString("0.000", Inv),
                    row.KgPerM3.ToString("0.0", Inv)
                });
            }
            // The TOTAL row recomputes the ratio from the grand totals and shows "-" when concrete
            // is 0.01 m3 or less, where the per-row property would show 0.0.
            boqTable.AddRow(new object[] {
                "TOTAL",
                string.Format(Inv, "M{0:0} / {1}", meta.FckMpa, meta.SteelGradeLabel),
                totalConcreteM3.ToString("0.0", Inv),
                totalSteelKg.ToString("0.0", Inv),
                totalSteelMt.ToString("0.000", Inv),
                (totalConcreteM3 > 0.01) ? (totalSteelKg / totalConcreteM3).ToString("0.0", Inv) : "-"
            });

            var bbsTable = new ResultTable(
                "S105 — IS 2502 Bar Bending Schedule (BBS) Preview",
                new[] { "Bar Mark", "Member", "Shape", "Dia (mm)", "Total Nos", "Cut Len (mm)", "d^2/162 (kg/m)", "Weight (kg)" });

            // The result table previews only the first 25 bar marks, in the order BuildIs2502Bbs
            // produced them: foundations, columns, beams, slabs, then walls. The full list goes to
            // the HTML package.
            foreach (var bbs in bbsRows.Take(25))
            {
                bbsTable.AddRow(new object[] {
                    bbs.BarMark,
                    bbs.MemberGroup,
                    bbs.ShapeCode,
                    bbs.DiaMm.ToString(Inv),
                    bbs.TotalCount.ToString(Inv),
                    bbs.CuttingLengthMm.ToString("0", Inv),
                    bbs.UnitWeightKgPerM.ToString("0.000", Inv),
                    bbs.TotalWeightKg.ToString("0.0", Inv)
                });
            }

            // The summary text repeats the totals with rounding fixed by the format strings.
            // {4:N0} groups the area with commas under the invariant culture.
            var result = ControlResult.Ok(string.Format(Inv, "Generated 6 Indian GFC DXF sheets (S001-S105) + HTML BBS/BOQ package in {0} | Concrete: {1:0.0} m3 | Steel: {2:0.00} MT ({3:0.00} kg/sq.ft over {4:N0} sq.ft).", outDir, totalConcreteM3, totalSteelMt, steelKgPerSqFt, meta.BuiltUpAreaSqFt));
            result.AddTable(resultTable);
            result.AddTable(boqTable);
            result.AddTable(bbsTable);
            result.AddMessage(string.Format(Inv, "Jurisdiction: {0} ({1}) | Zone {2} (Z={3:0.00}) | Exposure: {4} | M{5:0} / {6}", meta.Municipal.Name, meta.Municipal.ByeLaw, meta.Zone, meta.ZoneZ, meta.Exposure, meta.FckMpa, meta.SteelGradeLabel));
            // The stated counts separate live rows from the whole lists. A model with no design
            // tables shows zero here even though the sheets hold template rows.
            result.AddMessage(string.Format(Inv, "ETABS live read: {0} stories, {1} column rows, {2} beam rows, {3} shear wall rows (templates filled for missing categories).", stories.Count, liveColCount, liveBeamCount, liveWallCount));
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // These keys expose the output paths and rounded totals to whatever reads the result
            // later. Renaming a key breaks any consumer that looks it up by name.
            result.Set("inDrawingsDir", outDir);
            result.Set("inDrawingsHtml", pathHtml);
            result.Set("inDrawingsSheetCount", 6);
            result.Set("inTotalConcreteM3", Math.Round(totalConcreteM3, 2));
            result.Set("inTotalSteelKg", Math.Round(totalSteelKg, 1));
            result.Set("inTotalSteelMt", Math.Round(totalSteelMt, 3));
            result.Set("inSteelKgPerSqFt", Math.Round(steelKgPerSqFt, 2));
            result.Set("inBuiltUpAreaSqFt", Math.Round(meta.BuiltUpAreaSqFt, 0));

            return result;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept, so a maintainer debugging a failure sees no
            // stack trace in the result.
            return ControlResult.Failed("Error generating Indian GFC drawings & BBS: " + ex.Message);
        }
    }

    // =========================================================================
    // 1. METADATA & CODE RESOLUTION
    // =========================================================================
    private static ProjectMeta BuildProjectMeta(ControlContext ctx)
    {
        // The municipal profile text falls back in two steps. A blank value or one starting with
        // "Auto" is replaced by the inMunicipalProfile input, and that input in turn defaults to
        // the CityName setting and then to "National".
        string municipalRaw = ctx.GetText("MunicipalProfile", "Auto (from memory)");
        if (string.IsNullOrWhiteSpace(municipalRaw) || municipalRaw.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
            municipalRaw = ctx.InputText("inMunicipalProfile", ctx.GetText("CityName", "National"));
        
        // Parse turns the free text into a jurisdiction value, and Get returns the profile object.
        // Its Name, ByeLaw and ProofCheckingAuthority are used in the title blocks, the HTML
        // header and the proof consultant default.
        var jurisdiction = InMunicipalProfile.Parse(municipalRaw);
        var municipal = InMunicipalProfile.Get(jurisdiction);

        // The seismic zone follows the same "Auto" fallback pattern as the municipal profile,
        // defaulting to "Zone III". The parsed zone enum later decides column tie end spacing in
        // ExtractColumns.
        string zoneRaw = ctx.GetText("SeismicZone", "Auto (from memory)");
        if (string.IsNullOrWhiteSpace(zoneRaw) || zoneRaw.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
            zoneRaw = ctx.InputText("inSeismicZone", "Zone III");
        
        var zone = InSeismic.ParseZone(zoneRaw);
        double zoneZ = InSeismic.ZoneFactorZ(zone);

        // The exposure class comes from the ExposureClass setting, else the inExposure input, else
        // "Moderate". It sets the minimum concrete grade just below and every nominal cover used
        // by the BBS and the S001 cover table.
        var exposure = InConcrete.ParseExposure(ctx.GetText("ExposureClass", ctx.InputText("inExposure", "Moderate")));
        // Grade priority is the inPrimaryFck input, then the FckMpa setting, then 30 MPa. A zero
        // or negative input counts as not given.
        double fckMpa = ctx.InputNumber("inPrimaryFck", 0.0);
        if (fckMpa <= 0) fckMpa = ctx.GetNumber("FckMpa", 30.0);
        // Clamps fck between the exposure's minimum grade and 80 MPa. Example: if the minimum
        // grade were 25, an input of 20 becomes 25 and an input of 90 becomes 80.
        fckMpa = Math.Max((double)InConcrete.MinGradeForExposure(exposure), Math.Min(80.0, fckMpa));

        // The steel text is read once and parsed twice, once for the numeric fy and once for the
        // printed label. The two parsers must stay consistent with each other.
        string fyRaw = ctx.GetText("FyMpa", ctx.InputText("inSteelGrade", "Fe 500D (500 MPa)"));
        double fyMpa = ParseFyMpa(fyRaw);
        string steelLabel = ParseSteelLabel(fyRaw);

        // The model file name only appears in the DXF title block. GetFileName is wrapped because
        // an invalid path throws, and the raw path is used instead in that case.
        string mfile = "";
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath))
        {
            try { mfile = Path.GetFileName(ctx.ModelPath); } catch { mfile = ctx.ModelPath; }
        }

        // Missing text settings fall back to fixed defaults. The proof consultant defaults to the
        // municipal profile's authority, and IssueDate is the local date at run time. SBC, pile
        // diameter and pile capacity are floored at 50 kPa, 300 mm and 200 kN, so later square
        // roots and divisions always get positive values.
        return new ProjectMeta
        {
            ProjectName = NonEmpty(ctx.GetText("ProjectName", ""), "RCC Framed Residential / Commercial Tower"),
            ProjectNumber = NonEmpty(ctx.GetText("ProjectNumber", ""), "IN-2026-001"),
            CityName = NonEmpty(ctx.GetText("CityName", ""), ctx.InputText("inCity", "Mumbai")),
            SeorName = NonEmpty(ctx.GetText("StructuralEngineer", ""), "SEoR, M.Tech (Struct.), Chartered Engineer"),
            ProofConsultant = NonEmpty(ctx.GetText("ProofConsultant", ""), municipal.ProofCheckingAuthority),
            IssueDate = DateTime.Now.ToString("yyyy-MM-dd", Inv),

            Jurisdiction = jurisdiction,
            Municipal = municipal,
            Zone = zone,
            ZoneZ = zoneZ,
            Exposure = exposure,
            FckMpa = fckMpa,
            FyMpa = fyMpa,
            SteelGradeLabel = steelLabel,

            SbcKpa = Math.Max(50.0, ctx.GetNumber("SbcKpa", ctx.InputNumber("inFoundationSbcKpa", 200.0))),
            PileDiaMm = Math.Max(300.0, ctx.GetNumber("PileDiaMm", 600.0)),
            PileCapacityKn = Math.Max(200.0, ctx.GetNumber("PileCapacityKn", 1200.0)),
            BuiltUpAreaSqFt = Math.Max(0.0, ctx.GetNumber("BuiltUpAreaSqFt", ctx.InputNumber("inBuiltUpAreaSqFt", 0.0))),

            EtabsVersion = "ETABS 22",
            ModelFileName = string.IsNullOrWhiteSpace(mfile) ? "ETABS Model" : mfile,
            TotalHeightM = ctx.InputNumber("inHeightM", 0.0)
        };
    }

    /// <summary>
    /// Maps free text to a yield strength by substring. "550" is checked before "415", so any text
    /// containing 550 yields 550. Everything else, including "Fe 500" and blank text, yields 500.
    /// </summary>
    private static double ParseFyMpa(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return 500.0;
        if (raw.IndexOf("550", StringComparison.OrdinalIgnoreCase) >= 0) return 550.0;
        if (raw.IndexOf("415", StringComparison.OrdinalIgnoreCase) >= 0) return 415.0;
        return 500.0; // Default Fe 500D
    }

    /// <summary>
    /// The label parser differs from ParseFyMpa: text with "500D" yields "Fe 500D", but text with
    /// neither 550, 500D nor 415 yields plain "Fe 500". Blank text yields "Fe 500D".
    /// </summary>
    private static string ParseSteelLabel(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "Fe 500D";
        if (raw.IndexOf("550", StringComparison.OrdinalIgnoreCase) >= 0) return "Fe 550D";
        if (raw.IndexOf("500D", StringComparison.OrdinalIgnoreCase) >= 0) return "Fe 500D";
        if (raw.IndexOf("415", StringComparison.OrdinalIgnoreCase) >= 0) return "Fe 415";
        return "Fe 500";
    }

    /// <summary>
    /// An explicit OutputFolder is used as given, trimmed. Otherwise a timestamped folder is placed
    /// beside the model file when that directory exists, or under the user temp path as a last
    /// resort. The timestamp makes auto-named folders unique per second.
    /// </summary>
    private static string ResolveOutputDirectory(ControlContext ctx)
    {
        if (!string.IsNullOrWhiteSpace(ctx.OutputFolder)) return ctx.OutputFolder.Trim();
        string folderName = "IN-GFC-Drawings-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv);
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath))
        {
            try
            {
                string dir = Path.GetDirectoryName(ctx.ModelPath);
                if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                    return Path.Combine(dir, folderName);
            }
            catch { }
        }
        return Path.Combine(Path.GetTempPath(), folderName);
    }

    // =========================================================================
    // 2. LIVE ETABS EXTRACTION (Stories, Reinforcement, Base Reactions)
    // =========================================================================
    private static void ReadLiveEtabsData(ControlContext ctx, ProjectMeta meta, List<StoryInfo> stories,
        List<CenterlinePoint> centerlines, List<ColumnCell> columns, List<BeamRow> beams,
        List<SlabRow> slabs, List<ShearWallRow> walls, out int liveCols, out int liveBeams, out int liveWalls,
        out double maxBaseFzKn, out double maxBaseShearKn)
    {
        // The out values must be assigned before any early return, which is why they are zeroed
        // first.
        liveCols = 0; liveBeams = 0; liveWalls = 0;
        maxBaseFzKn = 0.0; maxBaseShearKn = 0.0;

        // With no SDK connection only templates are produced. The live counts and reactions then
        // stay zero, and foundations fall back to the default 1100 kN per footing.
        if (ctx.Etabs == null || ctx.Etabs.SapModel == null)
        {
            PopulateFallbackTemplates(meta, stories, centerlines, columns, beams, slabs, walls);
            return;
        }

        var sap = ctx.Etabs.SapModel;

        string ver = "";
        double verVal = 0.0;
        // A version read failure is ignored, and meta keeps the default label shown in title
        // blocks.
        try { sap.GetVersion(ref ver, ref verVal); if (!string.IsNullOrWhiteSpace(ver)) meta.EtabsVersion = "ETABS " + ver; } catch { }

        // The current units are saved before any change and restored in the finally block. The
        // user's ETABS session is therefore left in its original units even when a table read
        // throws.
        var prevUnits = sap.GetPresentUnits();
        try
        {
            bool runIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);
            // Analysis runs only on request and only when the model is unlocked. A locked model is
            // assumed to hold results already, and running it again would discard design output.
            if (runIfNeeded && !sap.GetModelIsLocked())
            {
                ctx.Log("Running ETABS analysis...");
                ctx.Etabs.RunAnalysis();
            }

            // kN-m units make story heights come out in metres and reactions in kN, which
            // ReadStories and ReadBaseReactions expect. The switch to N-mm below makes section
            // sizes and joint coordinates come out in millimetres.
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);

            // --- Stories ---
            ReadStories(ctx, meta, stories);

            // --- Base Reactions ---
            ReadBaseReactions(ctx, out maxBaseFzKn, out maxBaseShearKn);

            // --- Materials and Frame Sections ---
            sap.SetPresentUnits(ETABSv1.eUnits.N_mm_C);
            // The material map gives fck per concrete material name. ReadFrameSections uses it to
            // give each section its own grade, falling back to the project fck.
            var concreteGrades = ReadConcreteMaterialsFck(sap, meta.FckMpa);
            var sections = ReadFrameSections(sap, concreteGrades, meta.FckMpa);
            // Frame metadata is keyed both by unique name and by STORY|LABEL. Design table rows
            // can then be matched to geometry whichever identifier the table provides.
            var frames = ReadFrameMetas(sap);

            // --- Column Design Summary (IS 456-2000) ---
            var colTable = TryGetFirstTable(ctx, 
                "Concrete Column Design Summary - IS 456-2000",
                "Concrete Column Design Summary - IS 456 2000",
                "Concrete Column Design Summary - Indian IS 456-2000",
                "Concrete Column PMM Envelope - IS 456-2000");
            
            // Each table is looked up under several name variants, and the first non-empty one is
            // used. A model whose design has not run yields null here.
            var beamTable = TryGetFirstTable(ctx,
                "Concrete Beam Design Summary - IS 456-2000",
                "Concrete Beam Design Summary - IS 456 2000",
                "Concrete Beam Design Summary - Indian IS 456-2000",
                "Concrete Beam Flexure Envelope - IS 456-2000");

            // Design is started only when requested and both summary tables came back empty. After
            // design, only the first two name variants are retried.
            if (runIfNeeded && (colTable == null || colTable.RowCount == 0) && (beamTable == null || beamTable.RowCount == 0))
            {
                try
                {
                    ctx.Log("Running ETABS IS 456 concrete frame design...");
                    sap.DesignConcrete.StartDesign();
                    colTable = TryGetFirstTable(ctx, "Concrete Column Design Summary - IS 456-2000", "Concrete Column Design Summary - IS 456 2000");
                    beamTable = TryGetFirstTable(ctx, "Concrete Beam Design Summary - IS 456-2000", "Concrete Beam Design Summary - IS 456 2000");
                }
                catch { }
            }

            // Columns come first because their count is taken right after. The later template step
            // must not yet have run when liveCols is read.
            ExtractColumns(colTable, frames, sections, stories, meta, columns);
            liveCols = columns.Count;

            // Centerlines come from frame geometry, not from the design table, so they can exist
            // even when no column design rows do.
            ExtractCenterlines(frames, sections, stories, centerlines);
            ExtractBeams(beamTable, frames, sections, meta, beams);
            liveBeams = beams.Count;

            // --- Shear Wall / Pier ---
            var wallTable = TryGetFirstTable(ctx,
                "Shear Wall Pier Design Summary - IS 456-2000",
                "Shear Wall Pier Design Summary - IS 456 2000",
                "Shear Wall Pier Design Summary - Indian IS 456-2000");
            // Wall rows need the story list only for heights, so walls with unknown stories
            // default to 3.0 m.
            ExtractShearWalls(wallTable, stories, meta, walls);
            liveWalls = walls.Count;
        }
        finally
        {
            // Errors while restoring units are swallowed, so a failed restore never masks an
            // exception thrown inside the try.
            try { sap.SetPresentUnits(prevUnits); } catch { }
        }

        // Templates run after the live read and fill only lists that are still empty. A model with
        // live columns but no wall design therefore mixes live column rows with template wall
        // rows.
        PopulateFallbackTemplates(meta, stories, centerlines, columns, beams, slabs, walls);
    }

    /// <summary>
    /// Returns the first named table that exists and has rows, and null when none do. Lookup
    /// exceptions are treated like a missing table, so a bad name never stops the read.
    /// </summary>
    private static Table TryGetFirstTable(ControlContext ctx, params string[] names)
    {
        foreach (string name in names)
        {
            try
            {
                var t = ctx.Etabs.GetTable(name);
                if (t != null && t.RowCount > 0) return t;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Builds the story list bottom-up with cumulative elevations. Any exception leaves the list as
    /// far as it got, and the template step then fills it only if it stayed empty.
    /// </summary>
    private static void ReadStories(ControlContext ctx, ProjectMeta meta, List<StoryInfo> stories)
    {
        try
        {
            // Heights are read from the Story Definitions table. A missing Height column makes
            // every story 3.0 m.
            var t = TryGetFirstTable(ctx, "Story Definitions");
            if (t != null && t.RowCount > 0)
            {
                string cName = FindColumn(t, "Name", "Story");
                string cHeight = FindColumn(t, "Height");

                var allStories = new List<StoryInfo>();
                for (int i = 0; i < t.RowCount; i++)
                {
                    string name = cName != null ? t.Get(i, cName).Trim() : "";
                    // A row named Base, in any letter case, is skipped because it has no height.
                    // Blank names are skipped too.
                    if (string.IsNullOrWhiteSpace(name) || name.Equals("Base", StringComparison.OrdinalIgnoreCase)) continue;

                    double h = (cHeight != null) ? t.GetNumber(i, cHeight, 3.0) : 3.0;
                    // Heights of 0.1 m or less are treated as missing and replaced by 3.0 m, so
                    // elevations always grow.
                    if (h <= 0.1) h = 3.0;

                    allStories.Add(new StoryInfo { Name = name, HeightM = h });
                }
                // The rows are reversed before elevations accumulate, so the last table row
                // becomes stories[0]. Later code treats stories[0] as the lowest story, for
                // centerline filtering and plinth beams.
                allStories.Reverse();

                // Each elevation is the running sum of heights. Example: heights 3.6, 3.0, 3.0
                // give elevations 3.6, 6.6 and 9.6 m, and 9.6 becomes the total height.
                double z = 0.0;
                for (int i = 0; i < allStories.Count; i++)
                {
                    z += allStories[i].HeightM;
                    allStories[i].ElevationM = z;
                }
                stories.AddRange(allStories);
                // The total height in meta is overwritten only when at least one story was read.
                // Otherwise the inHeightM input, or the template total, stays.
                if (z > 0.0) meta.TotalHeightM = z;
            }
        }
        catch { }
    }

    /// <summary>
    /// Scans every row of the Base Reactions table, whatever load case or combination it belongs
    /// to, and keeps the largest absolute vertical force and the largest single horizontal
    /// component. These two peaks drive foundation sizing.
    /// </summary>
    private static void ReadBaseReactions(ControlContext ctx, out double maxFzKn, out double maxShearKn)
    {
        maxFzKn = 0.0; maxShearKn = 0.0;
        try
        {
            var t = TryGetFirstTable(ctx, "Base Reactions");
            if (t == null || t.RowCount == 0) return;

            // FindColumn tries the exact names first, then a substring match. A missing force
            // column leaves that component at zero for every row.
            string cFz = FindColumn(t, "FZ", "Fz");
            string cFx = FindColumn(t, "FX", "Fx");
            string cFy = FindColumn(t, "FY", "Fy");

            for (int i = 0; i < t.RowCount; i++)
            {
                double fz = (cFz != null) ? Math.Abs(t.GetNumber(i, cFz, 0.0)) : 0.0;
                double fx = (cFx != null) ? Math.Abs(t.GetNumber(i, cFx, 0.0)) : 0.0;
                double fy = (cFy != null) ? Math.Abs(t.GetNumber(i, cFy, 0.0)) : 0.0;

                // Shear takes the larger of |FX| and |FY| per row, not their vector sum. Example:
                // FX = 300 and FY = 400 give 400, not 500.
                if (fz > maxFzKn) maxFzKn = fz;
                double shear = Math.Max(fx, fy);
                if (shear > maxShearKn) maxShearKn = shear;
            }
        }
        catch { }
    }

    /// <summary>
    /// Maps concrete material names to their fck in MPa, because units are N-mm at this point.
    /// Values outside 15 to 120 MPa, and non-concrete materials whose call fails, are left out, and
    /// such sections fall back to the project fck.
    /// </summary>
    private static Dictionary<string, double> ReadConcreteMaterialsFck(ETABSv1.cSapModel sap, double defaultFck)
    {
        var map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] matNames = null;
            // The SDK fills the name array by reference. A null array means no materials, and the
            // empty map is returned.
            sap.PropMaterial.GetNameList(ref count, ref matNames);
            if (matNames == null) return map;

            for (int i = 0; i < matNames.Length; i++)
            {
                double fc = 0.0, fcsFactor = 0.0;
                bool isLightwt = false;
                int ssType = 0, ssHysType = 0;
                double strainAtFc = 0.0, strainUltimate = 0.0, finalSlope = 0.0, frictionAngle = 0.0, dilatationalAngle = 0.0;
                try
                {
                    int ret = sap.PropMaterial.GetOConcrete_1(matNames[i], ref fc, ref isLightwt, ref fcsFactor, ref ssType, 
                        ref ssHysType, ref strainAtFc, ref strainUltimate, ref finalSlope, ref frictionAngle, ref dilatationalAngle, 0.0);
                    
                    // A zero return code means the call succeeded. Only then is fc trusted, and
                    // only within the plausible range.
                    if (ret == 0 && fc >= 15.0 && fc <= 120.0)
                        map[matNames[i]] = fc;
                }
                catch { }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Builds size and grade info for each rectangular or circular section. Other section shapes
    /// are left out, so columns and beams using them take the 450x450 or 300x600 defaults later.
    /// </summary>
    private static Dictionary<string, FrameSectionInfo> ReadFrameSections(ETABSv1.cSapModel sap, Dictionary<string, double> matFck, double defaultFck)
    {
        var map = new Dictionary<string, FrameSectionInfo>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            sap.PropFrame.GetNameList(ref count, ref names);
            if (names == null) return map;

            for (int i = 0; i < names.Length; i++)
            {
                string sectionName = names[i];
                string fileName = "", matProp = "", notes = "", guid = "";
                double height = 0.0, width = 0.0;
                int color = 0;

                // Rectangle is tried first. The SDK returns depth before width, and both are
                // stored in millimetres because of the N-mm units.
                if (sap.PropFrame.GetRectangle(sectionName, ref fileName, ref matProp, ref height, ref width, ref color, ref notes, ref guid) == 0)
                {
                    // Sections whose material is unknown or non-concrete get the project fck
                    // passed in.
                    double fck = (!string.IsNullOrWhiteSpace(matProp) && matFck.ContainsKey(matProp)) ? matFck[matProp] : defaultFck;
                    map[sectionName] = new FrameSectionInfo
                    {
                        Name = sectionName,
                        IsCircular = false,
                        WidthMm = width,
                        DepthMm = height,
                        FckMpa = fck
                    };
                    continue;
                }

                // For a circle the single dimension is the diameter. It is stored in both width
                // and depth, so area and label code can use either.
                if (sap.PropFrame.GetCircle(sectionName, ref fileName, ref matProp, ref height, ref color, ref notes, ref guid) == 0)
                {
                    double fck = (!string.IsNullOrWhiteSpace(matProp) && matFck.ContainsKey(matProp)) ? matFck[matProp] : defaultFck;
                    // The map is case-insensitive, so section names from the design tables match
                    // regardless of letter case.
                    map[sectionName] = new FrameSectionInfo
                    {
                        Name = sectionName,
                        IsCircular = true,
                        WidthMm = height,
                        DepthMm = height,
                        FckMpa = fck
                    };
                }
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Collects label, story, section, end coordinates and length for every frame object. The map
    /// is keyed by unique name and also by an upper-cased STORY|LABEL key, so a value appears under
    /// two keys.
    /// </summary>
    private static Dictionary<string, FrameMeta> ReadFrameMetas(ETABSv1.cSapModel sap)
    {
        var map = new Dictionary<string, FrameMeta>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int count = 0;
            string[] names = null;
            sap.FrameObj.GetNameList(ref count, ref names);
            if (names == null) return map;

            for (int i = 0; i < names.Length; i++)
            {
                string uname = names[i];
                string label = "", story = "", sectName = "", autoSelect = "";
                // Return codes of the label and section calls are not checked. Failures leave
                // empty strings, which the null-coalescing below keeps as empty.
                sap.FrameObj.GetLabelFromName(uname, ref label, ref story);
                sap.FrameObj.GetSection(uname, ref sectName, ref autoSelect);

                // Length defaults to 4.5 m. Coordinates are in mm here, so a computed length of
                // 200 mm or less is treated as unreliable and the default kept.
                double x1 = 0.0, y1 = 0.0, z1 = 0.0, x2 = 0.0, y2 = 0.0, z2 = 0.0, lengthM = 4.5;
                try
                {
                    string p1 = "", p2 = "";
                    if (sap.FrameObj.GetPoints(uname, ref p1, ref p2) == 0)
                    {
                        sap.PointObj.GetCoordCartesian(p1, ref x1, ref y1, ref z1, "Global");
                        sap.PointObj.GetCoordCartesian(p2, ref x2, ref y2, ref z2, "Global");
                        double dx = x2 - x1, dy = y2 - y1, dz = z2 - z1;
                        double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                        // Example: end joints at z = 0 and z = 3000 mm give len = 3000, so the
                        // length becomes 3.0 m.
                        if (len > 200) lengthM = len / 1000.0;
                    }
                }
                catch { }

                var meta = new FrameMeta
                {
                    UniqueName = uname,
                    Label = label ?? uname,
                    Story = story ?? "",
                    SectionName = sectName ?? "",
                    LengthM = lengthM,
                    X1Mm = x1, Y1Mm = y1, Z1Mm = z1,
                    X2Mm = x2, Y2Mm = y2, Z2Mm = z2
                };
                map[uname] = meta;
                // The composite key holds only the first frame with that story and label. Later
                // duplicates are reachable only by unique name.
                string compoundKey = (meta.Story + "|" + meta.Label).ToUpperInvariant();
                if (!map.ContainsKey(compoundKey)) map[compoundKey] = meta;
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Picks vertical frames on the lowest story as column centerlines, up to 40 of them.
    /// Coordinates are taken from the first end joint and rounded to whole millimetres.
    /// </summary>
    private static void ExtractCenterlines(Dictionary<string, FrameMeta> frames, Dictionary<string, FrameSectionInfo> sections, List<StoryInfo> stories, List<CenterlinePoint> output)
    {
        if (frames.Count == 0) return;
        // stories[0] is the lowest story after the reversal in ReadStories. With no stories,
        // frames from every story qualify.
        string baseStory = stories.Count > 0 ? stories[0].Name : "";
        var seenUnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var f in frames.Values)
        {
            // Each frame sits in the map under two keys, so values repeat. The set keeps each
            // unique name to one visit.
            if (seenUnames.Contains(f.UniqueName)) continue;
            seenUnames.Add(f.UniqueName);

            double dx = Math.Abs(f.X2Mm - f.X1Mm);
            double dy = Math.Abs(f.Y2Mm - f.Y1Mm);
            double dz = Math.Abs(f.Z2Mm - f.Z1Mm);

            // A frame counts as a column when it rises at least 1500 mm while moving at most 250
            // mm in plan. Beams and braces fail one of these checks.
            if (dz >= 1500.0 && dx <= 250.0 && dy <= 250.0)
            {
                if (string.IsNullOrWhiteSpace(baseStory) || f.Story.Equals(baseStory, StringComparison.OrdinalIgnoreCase))
                {
                    FrameSectionInfo sec = null;
                    if (!string.IsNullOrWhiteSpace(f.SectionName)) sections.TryGetValue(f.SectionName, out sec);
                    // The size label falls back to "450x450" when the section is unknown or is
                    // neither rectangle nor circle.
                    string sizeLabel = (sec != null) ? FormatDim(sec.IsCircular, sec.WidthMm, sec.DepthMm) : "450x450";

                    // Grid references here are sequential (G-1, G-2 and so on), not real grid
                    // names, and every live point is assigned foundation F1.
                    output.Add(new CenterlinePoint
                    {
                        ColMark = f.Label,
                        GridRef = string.Format(Inv, "G-{0}", output.Count + 1),
                        XMm = Math.Round(f.X1Mm, 0),
                        YMm = Math.Round(f.Y1Mm, 0),
                        SizeLabel = sizeLabel,
                        FdnMark = "F1"
                    });

                    // The cap of 40 stops the loop, so columns beyond it are never listed. The
                    // S101 table shows 18 and the map 30 of these.
                    if (output.Count >= 40) break;
                }
            }
        }
    }

    /// <summary>
    /// Turns design-table rows into one schedule cell per story and column label. It sizes bars,
    /// ties and the confinement length, and sorts the cells by mark, then story.
    /// </summary>
    private static void ExtractColumns(Table t, Dictionary<string, FrameMeta> frames, Dictionary<string, FrameSectionInfo> sections, List<StoryInfo> stories, ProjectMeta meta, List<ColumnCell> output)
    {
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        // The label column is required. When neither a Label nor any fallback column exists, no
        // live column rows are produced and templates take over.
        string cLabel = FindColumn(t, "Label", "Column", "Frame", "UniqueName", "Unique Name");
        string cName = FindColumn(t, "UniqueName", "Unique Name");
        string cDesign = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");
        string cAs = FindColumn(t, "Rebar Area", "AsArea", "AsReq", "As Reqd", "As");
        string cRatio = FindColumn(t, "Rebar %", "PMMAreaRatio", "RebarRatio");

        // Story and unique name are optional. Without them, cells key on label alone with an empty
        // story.
        if (cLabel == null) return;

        var storyHeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in stories) storyHeights[st.Name] = st.HeightM;

        var dedup = new Dictionary<string, ColumnCell>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string label = t.Get(i, cLabel).Trim();
            string uname = cName != null ? t.Get(i, cName).Trim() : "";
            string designSect = cDesign != null ? t.Get(i, cDesign).Trim() : "";

            // LookupFrame prefers the unique name and falls back to STORY|LABEL. A null frame just
            // leaves the length fallback at 3.0 m.
            var frame = LookupFrame(frames, uname, story, label);
            // The section name comes from the design table first, or from the frame object when
            // the table has none.
            if (designSect.Length == 0 && frame != null) designSect = frame.SectionName;

            FrameSectionInfo sec = null;
            if (!string.IsNullOrWhiteSpace(designSect)) sections.TryGetValue(designSect, out sec);

            // Dimensions of 50 mm or less are treated as missing, and the cell takes 450 mm.
            double bMm = (sec != null && sec.WidthMm > 50.0) ? sec.WidthMm : 450.0;
            double dMm = (sec != null && sec.DepthMm > 50.0) ? sec.DepthMm : 450.0;
            bool isCirc = (sec != null && sec.IsCircular);
            // A section grade below 20 MPa is treated as missing, and the project fck is used.
            double fck = (sec != null && sec.FckMpa >= 20.0) ? sec.FckMpa : meta.FckMpa;

            // For circular columns the width holds the diameter, so the gross area is π·D²/4.
            // Example: D = 600 gives about 282,743 mm².
            double grossArea = isCirc ? (Math.PI * bMm * bMm / 4.0) : (bMm * dMm);

            // Required steel is taken from the area column when present and positive. Otherwise it
            // is derived from the ratio column.
            double asReqMm2 = (cAs != null) ? t.GetNumber(i, cAs, 0.0) : 0.0;
            if (asReqMm2 <= 0.0 && cRatio != null)
            {
                double ratioPct = t.GetNumber(i, cRatio, 0.0);
                // The ratio is read as a percentage and accepted only between 0 and 15. Example:
                // 1.2 on a 450x450 column gives 0.012 × 202,500 = 2,430 mm².
                if (ratioPct > 0.0 && ratioPct < 15.0) asReqMm2 = (ratioPct / 100.0) * grossArea;
            }
            // Minimum 0.8% longitudinal steel
            asReqMm2 = Math.Max(asReqMm2, InDuctile.ColumnMinRho * grossArea);

            // Circular columns need at least 6 bars and rectangular at least 4. Counts are forced
            // even, with diameters from 12 to 32 mm.
            SelectIndianBars(asReqMm2, isCirc ? 6 : 4, true, 12, 32, out int mainDia, out int mainCount);

            // Height comes from the story table when the story is known, else from the frame
            // length, else 3.0 m.
            double heightM = storyHeights.ContainsKey(story) ? storyHeights[story] : (frame != null ? frame.LengthM : 3.0);
            // The confinement length is the largest of the section dimension, one-sixth of the
            // height and 450 mm, rounded up to 50. Example: 450x450 at 3.0 m gives max(450, 500,
            // 450) = 500 mm.
            double loMm = Math.Max(Math.Max(bMm, dMm), Math.Max(heightM * 1000.0 / 6.0, 450.0));
            loMm = RoundUpMm(loMm, 50);

            // Ties step up from 8 to 10 mm once the main bars reach 25 mm.
            int tieDia = (mainDia >= 25) ? 10 : 8;
            // End tie spacing tightens from 125 to 100 mm when the zone enum's integer value is 3
            // or more. Mid-height spacing is fixed at 150.
            int tieEnd = ((int)meta.Zone >= 3) ? 100 : 125;
            int tieMid = 150;

            string key = story + "|" + label;
            // Rows sharing a story and label collapse to one cell. The cell with the largest
            // required steel wins, so the governing design station sets the bars.
            if (!dedup.TryGetValue(key, out var existing) || asReqMm2 > existing.AsReqMm2)
            {
                dedup[key] = new ColumnCell
                {
                    Mark = label,
                    Story = story,
                    SectionName = designSect,
                    IsCircular = isCirc,
                    WidthMm = bMm,
                    DepthMm = dMm,
                    FckMpa = fck,
                    AsReqMm2 = asReqMm2,
                    BarCount = mainCount,
                    BarDiaMm = mainDia,
                    MainBarCallout = string.Format(Inv, "{0}-#{1}", mainCount, mainDia),
                    TieDiaMm = tieDia,
                    TieEndSpacingMm = tieEnd,
                    TieMidSpacingMm = tieMid,
                    TieCallout = string.Format(Inv, "{0} dia @ {1}/{2} {3}", tieDia, tieEnd, tieMid, "c/c"),
                    ConfinementLoMm = loMm,
                    HeightM = heightM,
                    IsTemplate = false
                };
            }
        }
        // Cells are ordered by mark, then story, so each column's floors sit together in the S102
        // matrix.
        output.AddRange(dedup.Values.OrderBy(c => c.Mark, StringComparer.OrdinalIgnoreCase).ThenBy(c => c.Story, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Turns beam design rows into one row per story and label. Each row gets top and bottom bar
    /// counts split into through bars and curtailed extras, plus stirrup spacing and text callouts.
    /// </summary>
    private static void ExtractBeams(Table t, Dictionary<string, FrameMeta> frames, Dictionary<string, FrameSectionInfo> sections, ProjectMeta meta, List<BeamRow> output)
    {
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        string cLabel = FindColumn(t, "Label", "Beam", "Frame", "UniqueName", "Unique Name");
        string cName = FindColumn(t, "UniqueName", "Unique Name");
        string cDesign = FindColumn(t, "DesignSect", "Design Section", "Section", "PropName");
        string cAsTop = FindColumn(t, "AsTop", "Top Area", "As Top", "TopRebar");
        string cAsBot = FindColumn(t, "AsBot", "Bot Area", "As Bot", "BotRebar");

        if (cLabel == null) return;

        var dedup = new Dictionary<string, BeamRow>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string label = t.Get(i, cLabel).Trim();
            string uname = cName != null ? t.Get(i, cName).Trim() : "";
            string designSect = cDesign != null ? t.Get(i, cDesign).Trim() : "";

            var frame = LookupFrame(frames, uname, story, label);
            if (designSect.Length == 0 && frame != null) designSect = frame.SectionName;

            FrameSectionInfo sec = null;
            if (!string.IsNullOrWhiteSpace(designSect)) sections.TryGetValue(designSect, out sec);

            double wMm = (sec != null && sec.WidthMm > 50.0) ? sec.WidthMm : 300.0;
            double dMm = (sec != null && sec.DepthMm > 50.0) ? sec.DepthMm : 600.0;
            double fck = (sec != null && sec.FckMpa >= 20.0) ? sec.FckMpa : meta.FckMpa;

            // The effective depth assumes 45 mm to the bar centroid, with a 150 mm floor for very
            // shallow sections.
            double effD = Math.Max(150.0, dMm - 45.0);
            // The minimum steel is the ratio from InDuctile times b times d. Every required area
            // below is raised to at least this value.
            double minAs = InDuctile.BeamMinRho(fck, meta.FyMpa) * wMm * effD;

            // When the table lacks an area column, or a cell cannot be read, top steel defaults to
            // 1.6 times the minimum and bottom steel to 1.3 times.
            double asTopReq = (cAsTop != null) ? t.GetNumber(i, cAsTop, minAs * 1.6) : minAs * 1.6;
            double asBotReq = (cAsBot != null) ? t.GetNumber(i, cAsBot, minAs * 1.3) : minAs * 1.3;
            asTopReq = Math.Max(minAs, asTopReq);
            asBotReq = Math.Max(minAs, asBotReq);

            // Beam main bars: at least 2 bars, 12-25 mm
            SelectIndianBars(asTopReq, 2, false, 12, 25, out int topDia, out int topCount);
            SelectIndianBars(asBotReq, 2, false, 12, 25, out int botDia, out int botCount);

            // Two or three bars run through and the rest become extras. Example: 5 top bars give 3
            // through and 2 extras at each support; 2 bars give 2 through and none extra.
            int topThru = Math.Max(2, Math.Min(3, topCount));
            int topExtra = Math.Max(0, topCount - topThru);
            int botThru = Math.Max(2, Math.Min(3, botCount));
            int botExtra = Math.Max(0, botCount - botThru);

            // Stirrups are 10 mm for beams 600 mm or deeper, otherwise 8 mm.
            int stirDia = dMm >= 600.0 ? 10 : 8;
            // The hinge spacing is d/4 floored to a multiple of 25 and capped at 100, then raised
            // to 75 if lower. Example: D = 600 gives effD 555, floor(5.55)·25 = 125, capped to
            // 100; D = 300 gives 50, raised to 75.
            int sHinge = Math.Min(100, (int)Math.Floor(effD / 4.0 / 25.0) * 25);
            if (sHinge < 75) sHinge = 75;
            // The mid-span spacing is d/2 floored to 25, kept between 125 and 150. Example: effD
            // 555 gives 275, capped to 150.
            int sMid = Math.Min(150, (int)Math.Floor(effD / 2.0 / 25.0) * 25);
            if (sMid < 125) sMid = 125;

            string key = story + "|" + label;
            // Unlike columns, the first row per story and label wins here. Later rows for the same
            // beam are ignored even if they need more steel.
            if (!dedup.ContainsKey(key))
            {
                dedup[key] = new BeamRow
                {
                    Mark = label,
                    Story = story,
                    SectionName = designSect,
                    WidthMm = wMm,
                    DepthMm = dMm,
                    FckMpa = fck,
                    ClearSpanMm = (frame != null) ? Math.Max(2500.0, frame.LengthM * 1000.0) : 5000.0,

                    TopThruCount = topThru,
                    TopExtraLeftCount = topExtra,
                    TopExtraRightCount = topExtra,
                    TopBarDiaMm = topDia,

                    BotThruCount = botThru,
                    BotExtraMidCount = botExtra,
                    BotBarDiaMm = botDia,

                    StirrupDiaMm = stirDia,
                    StirrupHingeSpacingMm = sHinge,
                    StirrupMidSpacingMm = sMid,

                    // Indian IS 456 / SP 34 callouts for beam curtailment (top extras at supports, bottom extras at midspan)
                    TopLeftCallout = topExtra > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", topThru, topDia, topExtra) : string.Format(Inv, "{0}-#{1} {2}", topThru, topDia, "THRU"),
                    TopMidCallout = string.Format(Inv, "{0}-#{1} {2}", topThru, topDia, "THRU"),
                    TopRightCallout = topExtra > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", topThru, topDia, topExtra) : string.Format(Inv, "{0}-#{1} {2}", topThru, topDia, "THRU"),
                    BotLeftCallout = string.Format(Inv, "{0}-#{1} {2}", botThru, botDia, "THRU"),
                    BotMidCallout = botExtra > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", botThru, botDia, botExtra) : string.Format(Inv, "{0}-#{1} {2}", botThru, botDia, "THRU"),
                    BotRightCallout = string.Format(Inv, "{0}-#{1} {2}", botThru, botDia, "THRU"),
                    StirrupCallout = string.Format(Inv, "2L-{0}@{1}/{2} {3} (2d)", stirDia, sHinge, sMid, "c/c"),
                    SideFaceCallout = dMm > 750.0 ? "2-#12 E.F. (IS 456 26.5.1.3)" : "-",
                    IsTemplate = false
                };
            }
        }
        // Beams are ordered by story first, the reverse of the column ordering, so each floor's
        // beams list together.
        output.AddRange(dedup.Values.OrderBy(b => b.Story, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.Mark, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates one wall row per story and pier label with fixed web and boundary bars. Only
    /// thickness, length and the boundary length vary with the table.
    /// </summary>
    private static void ExtractShearWalls(Table t, List<StoryInfo> stories, ProjectMeta meta, List<ShearWallRow> output)
    {
        if (t == null || t.RowCount == 0) return;

        string cStory = FindColumn(t, "Story");
        string cLabel = FindColumn(t, "Pier", "Label", "Pier Label");
        string cThick = FindColumn(t, "Thickness", "Thick", "Width");
        string cLength = FindColumn(t, "Length", "Pier Length");

        if (cLabel == null) return;

        var storyHeights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in stories) storyHeights[st.Name] = st.HeightM;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < t.RowCount; i++)
        {
            string story = cStory != null ? t.Get(i, cStory).Trim() : "";
            string label = t.Get(i, cLabel).Trim();
            string key = story + "|" + label;

            // Blank labels are skipped, and the first row per story and pier is kept.
            if (!string.IsNullOrWhiteSpace(label) && !seen.Contains(key))
            {
                seen.Add(key);
                double thick = (cThick != null) ? t.GetNumber(i, cThick, 250.0) : 250.0;
                // Thickness below 150 mm and length below 600 mm are treated as bad reads and
                // replaced by 250 and 3600.
                if (thick < 150.0) thick = 250.0;
                double length = (cLength != null) ? t.GetNumber(i, cLength, 3600.0) : 3600.0;
                if (length < 600.0) length = 3600.0;
                double heightM = storyHeights.ContainsKey(story) ? storyHeights[story] : 3.0;

                // The boundary length is the larger of 15% of the wall length and 450 mm, rounded
                // up to 50. Example: 3600 × 0.15 = 540, rounded to 550 mm.
                double bMmBoundary = RoundUpMm(Math.Max(0.15 * length, 450.0), 50);

                // Every live wall is flagged as needing boundary elements. The S104 status column
                // therefore always reads "Required".
                output.Add(new ShearWallRow
                {
                    Mark = label,
                    Story = story,
                    ThicknessMm = thick,
                    LengthMm = length,
                    HeightM = heightM,
                    FckMpa = meta.FckMpa,
                    WebBarDiaMm = 10,
                    WebSpacingMm = 200,
                    WebCallout = string.Format(Inv, "10 dia @ 200 {0} {1} (V&H)", "c/c", "E.F."),
                    BoundaryRequired = true,
                    BoundaryLenMm = bMmBoundary,
                    BoundaryBarCount = 8,
                    BoundaryBarDiaMm = 16,
                    BoundaryCallout = string.Format(Inv, "Lb={0:0}mm: 8-#16", bMmBoundary),
                    BoundaryTiesCallout = string.Format(Inv, "8 dia @ 100 {0} (135 deg)", "c/c"),
                    IsTemplate = false
                });
            }
        }
    }

    /// <summary>
    /// Fills each list that is still empty with fixed example data. Each block checks only its own
    /// list, so partial live data is completed rather than replaced. The stories block runs first,
    /// so every later block can rely on at least one story.
    /// </summary>
    private static void PopulateFallbackTemplates(ProjectMeta meta, List<StoryInfo> stories, List<CenterlinePoint> centerlines, List<ColumnCell> columns, List<BeamRow> beams, List<SlabRow> slabs, List<ShearWallRow> walls)
    {
        // The template stories give a 3.6 m ground story and five 3.0 m stories, for elevations
        // 3.6 through 18.6 m and a total height of 18.6 m.
        if (stories.Count == 0)
        {
            string[] names = { "Stilt / GF", "1st Floor", "2nd Floor", "3rd Floor", "4th Floor", "Terrace" };
            double z = 0.0;
            for (int i = 0; i < names.Length; i++)
            {
                double h = (i == 0) ? 3.6 : 3.0;
                z += h;
                stories.Add(new StoryInfo { Name = names[i], HeightM = h, ElevationM = z });
            }
            meta.TotalHeightM = z;
        }

        // The template grid is 4 by 3 at 5.0 m and 4.5 m spacing, numbered row by row from C1.
        if (centerlines.Count == 0)
        {
            double[] xs = { 0.0, 5000.0, 10000.0, 15000.0 };
            double[] ys = { 0.0, 4500.0, 9000.0 };
            int cNum = 1;
            for (int j = 0; j < ys.Length; j++)
            {
                for (int i = 0; i < xs.Length; i++)
                {
                    // A point is interior only when it is neither on the first or last column line
                    // nor on the first or last row. In this grid that means C6 (B-2) and C7 (C-2),
                    // which get 500x500 and foundation F1; the rest get F2.
                    bool isInterior = (i > 0 && i < xs.Length - 1 && j > 0 && j < ys.Length - 1);
                    centerlines.Add(new CenterlinePoint
                    {
                        ColMark = "C" + cNum.ToString(Inv),
                        GridRef = string.Format(Inv, "{0}-{1}", (char)('A' + i), j + 1),
                        XMm = xs[i],
                        YMm = ys[j],
                        SizeLabel = isInterior ? "500x500" : "450x450",
                        FdnMark = isInterior ? "F1" : "F2"
                    });
                    cNum++;
                }
            }
        }

        // Four template marks are repeated on every story. Their required steel equals the
        // provided steel, bar count times bar area.
        if (columns.Count == 0)
        {
            string[] marks = { "C1", "C2", "C3", "C4" };
            for (int m = 0; m < marks.Length; m++)
            {
                // C1 and C2 are the larger 500x500 marks; C3 and C4 are 450x450.
                bool big = m < 2;
                double w = big ? 500.0 : 450.0;
                double d = big ? 500.0 : 450.0;
                int aBars = big ? 8 : 8;
                int aDia = big ? 20 : 16;

                foreach (var st in stories)
                {
                    columns.Add(new ColumnCell
                    {
                        Mark = marks[m],
                        Story = st.Name,
                        SectionName = string.Format(Inv, "COL{0:0}x{1:0}", w, d),
                        IsCircular = false,
                        WidthMm = w,
                        DepthMm = d,
                        FckMpa = meta.FckMpa,
                        AsReqMm2 = aBars * InRebar.AreaMm2(aDia),
                        BarCount = aBars,
                        BarDiaMm = aDia,
                        MainBarCallout = string.Format(Inv, "{0}-#{1}", aBars, aDia),
                        TieDiaMm = 8,
                        TieEndSpacingMm = 100,
                        TieMidSpacingMm = 150,
                        TieCallout = "8 dia @ 100/150 c/c",
                        ConfinementLoMm = RoundUpMm(Math.Max(d, Math.Max(st.HeightM * 1000.0 / 6.0, 450.0)), 50),
                        HeightM = st.HeightM,
                        IsTemplate = true
                    });
                }
            }
        }

        // The template beams use the second story when more than one exists, except the plinth
        // beam, which goes on the lowest story. Arguments follow MakeTemplateBeam's order: counts,
        // diameters, stirrup diameter, then hinge and mid spacing.
        if (beams.Count == 0)
        {
            string anyStoryUpper = stories.Count > 1 ? stories[1].Name : stories[0].Name;

            // B1 Main (300x600)
            beams.Add(MakeTemplateBeam("B1 (Main)", anyStoryUpper, 300.0, 600.0, meta.FckMpa, 5000.0, 3, 2, 16, 3, 1, 16, 8, 100, 150));
            // B2 Secondary (250x500)
            beams.Add(MakeTemplateBeam("B2 (Secondary)", anyStoryUpper, 250.0, 500.0, meta.FckMpa, 4500.0, 2, 2, 16, 3, 0, 16, 8, 100, 150));
            // PB1 Plinth (250x450)
            beams.Add(MakeTemplateBeam("PB1 (Plinth)", stories[0].Name, 250.0, 450.0, meta.FckMpa, 5000.0, 3, 0, 12, 3, 0, 12, 8, 125, 175));
            // TB1 Transfer (400x850)
            beams.Add(MakeTemplateBeam("TB1 (Transfer)", anyStoryUpper, 400.0, 850.0, meta.FckMpa, 6000.0, 4, 2, 20, 4, 2, 20, 10, 100, 150));
        }

        // Slabs are always templates, since nothing reads live slabs. Panel counts scale with the
        // story count, and FS1 has zero panels, so it appears in the schedule but adds no BBS rows
        // or concrete.
        if (slabs.Count == 0)
        {
            // Two-Way Slab
            slabs.Add(new SlabRow
            {
                Mark = "S1",
                SlabType = "Two-Way Slab (IS 456 Annex D)",
                ThicknessMm = 150.0,
                LxM = 4.5, LyM = 5.0,
                ShortBotCallout = "8 dia @ 150 c/c",
                ShortTopCallout = "8 dia @ 150 c/c (0.3L)",
                LongBotCallout = "8 dia @ 175 c/c",
                LongTopCallout = "8 dia @ 175 c/c (0.3L)",
                Notes = "Torsion mesh at corners per IS 456 D-1.8; 20mm cover",
                BarDiaMm = 8, SpacingMm = 150,
                PanelCount = Math.Max(4, stories.Count * 4)
            });

            // One-Way Slab
            slabs.Add(new SlabRow
            {
                Mark = "S2",
                SlabType = "One-Way / Balcony Cantilever",
                ThicknessMm = 150.0,
                LxM = 1.8, LyM = 4.5,
                ShortBotCallout = "8 dia @ 200 c/c (Dist.)",
                ShortTopCallout = "10 dia @ 125 c/c (Main)",
                LongBotCallout = "8 dia @ 200 c/c",
                LongTopCallout = "8 dia @ 200 c/c (Dist.)",
                Notes = "Anchor top bars >= Ld into interior span",
                BarDiaMm = 10, SpacingMm = 125,
                PanelCount = Math.Max(2, stories.Count * 2)
            });

            // Flat Slab
            slabs.Add(new SlabRow
            {
                Mark = "FS1",
                SlabType = "Flat Slab (IS 456 Cl. 31)",
                ThicknessMm = 225.0,
                LxM = 6.0, LyM = 6.0,
                ShortBotCallout = "10 dia @ 150 c/c (Col. Strip)",
                ShortTopCallout = "12 dia @ 125 c/c (Drop)",
                LongBotCallout = "10 dia @ 150 c/c (Mid Strip)",
                LongTopCallout = "12 dia @ 150 c/c (Col. Strip)",
                Notes = "Verify punching shear <= ks*0.25*sqrt(fck) (Cl. 31.6)",
                BarDiaMm = 12, SpacingMm = 150,
                PanelCount = 0
            });
        }

        // At most the first four stories get a template lift-core wall, so quantities for taller
        // buildings count only those levels.
        if (walls.Count == 0)
        {
            // stories is in bottom-up order, so Take(4) picks the lowest four.
            foreach (var st in stories.Take(4))
            {
                walls.Add(new ShearWallRow
                {
                    Mark = "SW1 (Lift Core)",
                    Story = st.Name,
                    ThicknessMm = 250.0,
                    LengthMm = 3600.0,
                    HeightM = st.HeightM,
                    FckMpa = meta.FckMpa,
                    WebBarDiaMm = 10,
                    WebSpacingMm = 200,
                    WebCallout = "10 dia @ 200 c/c E.F. (V&H)",
                    BoundaryRequired = true,
                    BoundaryLenMm = 600.0,
                    BoundaryBarCount = 8,
                    BoundaryBarDiaMm = 16,
                    BoundaryCallout = "Lb=600mm: 8-#16 (Cl. 10.4)",
                    BoundaryTiesCallout = "8 dia @ 100 c/c (135 deg)",
                    IsTemplate = true
                });
            }
        }
    }

    /// <summary>
    /// Builds a template beam row using the same callout formats as ExtractBeams, so template and
    /// live rows print alike. Extras at the top appear only in the end callouts, and extras at the
    /// bottom only in the mid callout.
    /// </summary>
    private static BeamRow MakeTemplateBeam(string mark, string story, double b, double d, double fck, double spanMm, int topThru, int topEx, int topDia, int botThru, int botEx, int botDia, int stirDia, int sHinge, int sMid)
    {
        return new BeamRow
        {
            Mark = mark,
            Story = story,
            SectionName = string.Format(Inv, "B{0:0}x{1:0}", b, d),
            WidthMm = b,
            DepthMm = d,
            FckMpa = fck,
            ClearSpanMm = spanMm,
            TopThruCount = topThru,
            TopExtraLeftCount = topEx,
            TopExtraRightCount = topEx,
            TopBarDiaMm = topDia,
            BotThruCount = botThru,
            BotExtraMidCount = botEx,
            BotBarDiaMm = botDia,
            StirrupDiaMm = stirDia,
            StirrupHingeSpacingMm = sHinge,
            StirrupMidSpacingMm = sMid,
            TopLeftCallout = topEx > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", topThru, topDia, topEx) : string.Format(Inv, "{0}-#{1} THRU", topThru, topDia),
            TopMidCallout = string.Format(Inv, "{0}-#{1} THRU", topThru, topDia),
            TopRightCallout = topEx > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", topThru, topDia, topEx) : string.Format(Inv, "{0}-#{1} THRU", topThru, topDia),
            BotLeftCallout = string.Format(Inv, "{0}-#{1} THRU", botThru, botDia),
            BotMidCallout = botEx > 0 ? string.Format(Inv, "{0}-#{1} + {2}-#{1} EX.", botThru, botDia, botEx) : string.Format(Inv, "{0}-#{1} THRU", botThru, botDia),
            BotRightCallout = string.Format(Inv, "{0}-#{1} THRU", botThru, botDia),
            StirrupCallout = string.Format(Inv, "2L-{0}@{1}/{2} c/c (2d)", stirDia, sHinge, sMid),
            SideFaceCallout = d > 750.0 ? "2-#12 E.F. (IS 456 26.5.1.3)" : "-",
            IsTemplate = true
        };
    }

    /// <summary>
    /// Derives four foundation types from the peak base reaction and the project SBC and pile
    /// inputs. Only F1 and F2 carry a nonzero count, so only they feed the BBS and concrete totals;
    /// PC1 and RAFT1 are schedule entries only.
    /// </summary>
    private static void BuildFoundationSchedule(ProjectMeta meta, List<ColumnCell> columns, List<ShearWallRow> walls, List<CenterlinePoint> centerlines, double maxBaseFzKn, double maxBaseShearKn, List<FoundationRow> output)
    {
        // The number of foundations is the centerline count, else the number of distinct column
        // marks, with at least 4. Example: the 12 template centerlines give 12.
        int cols = Math.Max(4, centerlines.Count > 0 ? centerlines.Count : columns.Select(c => c.Mark).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        
        double sbc = meta.SbcKpa; // Allowable Bearing Capacity in kPa (kN/m2)
        // The peak vertical reaction is shared evenly across foundations only when it exceeds 100
        // kN. Otherwise each footing is assumed to carry 1100 kN.
        double loadPerFdn = (maxBaseFzKn > 100.0) ? (maxBaseFzKn / cols) : 1100.0;
        // The per-footing load is increased by 15% and floored at 700 kN.
        double designLoadKn = Math.Max(700.0, loadPerFdn * 1.15); // Factored load

        // 1. F1: Interior Isolated Footing
        double fdL1 = Math.Max(1800.0, Math.Min(4500.0, RoundUpMm(Math.Sqrt((designLoadKn * 1.10) / sbc) * 1000.0, 150)));
        // The footing side above is √(1.10·P/SBC) in metres, rounded up to 150 mm and kept between
        // 1800 and 4500. Example: 20,000 kN over 12 footings gives P = 1916.7, √10.54 = 3.247 m,
        // so the side is 3300; depth is 3300/4.8 = 687.5, rounded up to 700.
        double fdD1 = Math.Max(450.0, RoundUpMm(fdL1 / 4.8, 50));
        
        output.Add(new FoundationRow
        {
            Mark = "F1",
            TypeLabel = "Interior Isolated Footing",
            LengthMm = fdL1, WidthMm = fdL1, DepthMm = fdD1,
            DesignLoadKn = Math.Round(designLoadKn, 0),
            CapacityNote = string.Format(Inv, "SBC={0:0} kPa (IS 1893 x1.25 EQ)", sbc),
            BotMeshCallout = "12 dia @ 150 c/c B/W",
            TopMeshCallout = "-",
            Notes = "50mm cover, 100mm PCC M10; col. dowels >= Ld",
            Count = Math.Max(2, cols / 2), MainDiaMm = 12, MainSpacingMm = 150, HasTopMat = false
        });

        // 2. F2: Perimeter Isolated Footing
        double perimLoadKn = Math.Max(450.0, loadPerFdn * 0.75);
        // Perimeter footings take 75% of the per-footing share, floored at 450 kN. Example: 1666.7
        // × 0.75 = 1250, √6.875 = 2.622 m, so the side is 2700 and the depth is 562.5, rounded to
        // 600.
        double fdL2 = Math.Max(1500.0, Math.Min(3800.0, RoundUpMm(Math.Sqrt((perimLoadKn * 1.10) / sbc) * 1000.0, 150)));
        double fdD2 = Math.Max(400.0, RoundUpMm(fdL2 / 4.8, 50));

        // F1 takes half the foundation count and F2 the rest, each at least 2. Example: 12 gives 6
        // and 6; 4 gives 2 and 2.
        output.Add(new FoundationRow
        {
            Mark = "F2",
            TypeLabel = "Perimeter Isolated Footing",
            LengthMm = fdL2, WidthMm = fdL2, DepthMm = fdD2,
            DesignLoadKn = Math.Round(perimLoadKn, 0),
            CapacityNote = string.Format(Inv, "SBC={0:0} kPa", sbc),
            BotMeshCallout = "12 dia @ 175 c/c B/W",
            TopMeshCallout = "-",
            Notes = "50mm cover, 100mm PCC M10",
            Count = Math.Max(2, cols - Math.Max(2, cols / 2)), MainDiaMm = 12, MainSpacingMm = 175, HasTopMat = false
        });

        // 3. PC1: 4-Pile Pile Cap
        double designPileCapKn = meta.PileCapacityKn * 4.0 * 0.85; // 4 piles at 85% group efficiency
        // Pile spacing comes from InFoundation. The cap side adds one pile diameter plus 300 mm,
        // rounded up to 100.
        double spacingReq = InFoundation.MinPileSpacingMm(meta.PileDiaMm, false);
        double capSideMm = RoundUpMm(spacingReq + meta.PileDiaMm + 300.0, 100);
        // Cap depth is 1.6 times the pile diameter, rounded to 50 mm, with at least 900 mm.
        // Example: a 600 mm pile gives 960, rounded to 1000.
        double capDepthMm = Math.Max(900.0, RoundUpMm(meta.PileDiaMm * 1.6, 50));

        // Count = 0 keeps this cap out of BuildIs2502Bbs and BuildBoq, which both filter on Count
        // > 0. The same holds for RAFT1 below, whose load is the full peak reaction when one was
        // read.
        output.Add(new FoundationRow
        {
            Mark = "PC1",
            TypeLabel = string.Format(Inv, "4-Pile Cap (D={0:0}mm)", meta.PileDiaMm),
            LengthMm = capSideMm, WidthMm = capSideMm, DepthMm = capDepthMm,
            DesignLoadKn = Math.Round(designPileCapKn, 0),
            CapacityNote = string.Format(Inv, "4x{0:0} kN, Spc={1:0}mm (3D)", meta.PileCapacityKn, spacingReq),
            BotMeshCallout = "16 dia @ 125 c/c B/W",
            TopMeshCallout = "12 dia @ 150 c/c B/W",
            Notes = "75mm cover (IS 456 T16); pile embed 100mm into cap",
            Count = 0, MainDiaMm = 16, MainSpacingMm = 125, HasTopMat = true
        });

        // 4. RAFT1: RCC Raft Mat
        output.Add(new FoundationRow
        {
            Mark = "RAFT1",
            TypeLabel = "RCC Raft / Mat (IS 2950)",
            LengthMm = 16000.0, WidthMm = 12000.0, DepthMm = 850.0,
            DesignLoadKn = Math.Round((maxBaseFzKn > 0.0) ? maxBaseFzKn : (designLoadKn * cols), 0),
            CapacityNote = string.Format(Inv, "SBC={0:0} kPa, Ks=12000 kN/m3", sbc),
            BotMeshCallout = "16 dia @ 150 c/c B/W",
            TopMeshCallout = "16 dia @ 150 c/c B/W + Extras",
            Notes = "Check punching shear around col/wall per IS 456 Cl. 31.6",
            Count = 0, MainDiaMm = 16, MainSpacingMm = 150, HasTopMat = true
        });
    }

    // =========================================================================
    // 3. IS 2502 BBS RECORD ENGINE (Exact Bend Deductions & d^2/162 Unit Weights)
    // =========================================================================
    private static List<BbsRow> BuildIs2502Bbs(ProjectMeta meta, List<ColumnCell> columns, List<BeamRow> beams, List<SlabRow> slabs, List<ShearWallRow> walls, List<FoundationRow> foundations)
    {
        // Produces bar bending rows in a fixed group order: foundations, column verticals, column
        // ties, beam bars, slabs, then walls. Each row stores member count, bars per member and
        // cutting length, and BbsRow derives totals and weights from those.
        var bbs = new List<BbsRow>();
        // One counter is shared by all groups, so numbering runs on across prefixes. Example: two
        // footing rows are F-01 and F-02, and the first column row is C-03.
        int mark = 1;

        // --- A. Foundation / Pile Cap Mesh Rebars (Shape Code 21) ---
        foreach (var f in foundations.Where(x => x.Count > 0))
        {
            // Bars fit across the plan with 50 mm end cover each side, one more than the number of
            // spacings. Example: 3300 mm at 150 gives floor(3200/150) + 1 = 22 each way, 44 in
            // all.
            int barsX = (int)Math.Floor((f.WidthMm - 100.0) / f.MainSpacingMm) + 1;
            int barsY = (int)Math.Floor((f.LengthMm - 100.0) / f.MainSpacingMm) + 1;
            // A top mat doubles the count. Only mats with a nonzero Count reach this loop, so in
            // practice only F1 and F2 are listed.
            int totalBars = (barsX + barsY) * (f.HasTopMat ? 2 : 1);

            // Each bar is turned up at both ends by the footing depth less 150 mm, with at least
            // 150. Example: depth 700 gives 550 mm legs.
            double legLenMm = Math.Max(150.0, f.DepthMm - 150.0);
            // The gross length is the plan length less cover plus both legs. Example: 3300 − 100 +
            // 1100 = 4300 mm; the two 90-degree bend deductions are then subtracted.
            double grossLenMm = f.LengthMm - 100.0 + 2.0 * legLenMm;
            double bendDedMm = 2.0 * InRebar.BendDeductionMm(f.MainDiaMm, 90);
            // The cutting length never drops below 300 mm.
            double cutLenMm = Math.Max(300.0, grossLenMm - bendDedMm);

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "F-{0:00}", mark++),
                MemberGroup = "Foundations",
                Description = f.Mark + " Bot Mesh (Both Ways)",
                ShapeCode = "21 (U-Bar)",
                DiaMm = f.MainDiaMm,
                MemberCount = f.Count,
                BarsPerMember = totalBars,
                GrossLengthMm = grossLenMm,
                BendDeductionMm = bendDedMm,
                CuttingLengthMm = Math.Round(cutLenMm, 0)
            });
        }

        // --- B. Column Main Verticals (Shape Code 00 with Lap at Mid-Height) ---
        var grpCols = columns.GroupBy(c => c.BarDiaMm).OrderBy(g => g.Key);
        // Column verticals are grouped by bar diameter. Each group becomes one row whose member
        // count is the number of story cells and whose bars per member is the rounded average bar
        // count.
        foreach (var g in grpCols)
        {
            int dia = g.Key;
            // The compression development length is added once per lift as the lap, on top of the
            // average story height.
            double ldM = InRebar.DevelopmentLengthCompressionMm(dia, meta.FckMpa, meta.FyMpa);
            // The height is averaged over all cells of that diameter, so one row stands for lifts
            // of differing heights.
            double avgColHeightMm = g.Average(c => c.HeightM) * 1000.0;
            double grossLenMm = avgColHeightMm + ldM; // Lap length added inside code 00 for one end bar
            double bendDedMm = 0.0; // Straight bar with lap

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "C-{0:00}", mark++),
                MemberGroup = "Columns",
                Description = string.Format(Inv, "Col. Main Verticals ({0} lifts)", g.Count()),
                ShapeCode = "00 (Straight+Lap)",
                DiaMm = dia,
                MemberCount = g.Count(),
                BarsPerMember = (int)Math.Round(g.Average(c => c.BarCount)),
                GrossLengthMm = grossLenMm,
                BendDeductionMm = bendDedMm,
                CuttingLengthMm = Math.Round(grossLenMm - bendDedMm, 0)
            });
        }

        // The tie geometry is taken from the first column cell and applied to every cell. The tie
        // count is also sized from that cell's height and spacing.
        if (columns.Count > 0)
        {
            // --- C. Column Confining Ties (Shape Code 51 with 135-deg Hooks per IS 13920) ---
            var tie = columns[0];
            int tieDia = tie.TieDiaMm;
            // The core dimensions subtract the exposure-based column cover from each face, with a
            // 150 mm floor.
            int cover = InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Column);
            double coreB = Math.Max(150.0, tie.WidthMm - 2.0 * cover);
            double coreD = Math.Max(150.0, tie.DepthMm - 2.0 * cover);
            double hookExt = InRebar.SeismicHookExtensionMm(tieDia);
            // The gross tie length is the core perimeter plus two seismic hook extensions. The
            // deduction below removes three 90-degree and two 135-degree bends.
            double grossTieLen = 2.0 * (coreB + coreD) + 2.0 * hookExt;
            double bendDedTie = 3.0 * InRebar.BendDeductionMm(tieDia, 90) + 2.0 * InRebar.BendDeductionMm(tieDia, 135);
            double cutTieLen = Math.Max(400.0, grossTieLen - bendDedTie);
            double avgSHmm = (tie.TieEndSpacingMm + tie.TieMidSpacingMm) / 2.0;
            // The tie count uses the average of end and mid spacing plus two. Example: 3.0 m at
            // (100 + 150)/2 = 125 gives 24 + 2 = 26 ties per cell.
            int tiesPerCol = (int)Math.Ceiling((tie.HeightM * 1000.0) / avgSHmm) + 2;

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "CT-{0:00}", mark++),
                MemberGroup = "Columns",
                Description = "Col. Confining Ties (IS 13920 135-deg)",
                ShapeCode = "51 (Closed Tie)",
                DiaMm = tieDia,
                MemberCount = columns.Count,
                BarsPerMember = tiesPerCol,
                GrossLengthMm = grossTieLen,
                BendDeductionMm = bendDedTie,
                CuttingLengthMm = Math.Round(cutTieLen, 0)
            });
        }

        // --- D. RCC Beam Main Bars & 2L Stirrups (IS 456 / IS 13920 Cl. 6 / SP 34) ---
        if (beams.Count > 0)
        {
            // Bar diameters and stirrup geometry come from the first beam row. Counts are averaged
            // over all beams, and the average clear span stands in for every beam.
            var beam = beams[0];

            // beamTop_Through
            int coverB = InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Beam);
            double ldM_T = InRebar.DevelopmentLengthTensionMm(beam.TopBarDiaMm, meta.FckMpa, meta.FyMpa);
            // The average includes template and live beams alike, with spans already floored at
            // 2500 mm for live rows.
            double avgSpanMm = beams.Average(x => x.ClearSpanMm);
            double grossTopThruLen = avgSpanMm + 2.0 * ldM_T; // Extend into supports by Ld with 90-deg L-hooks
            // Two 90-degree bend deductions are taken for the bent ends of each through bar.
            double bendDedTopThru = 2.0 * InRebar.BendDeductionMm(beam.TopBarDiaMm, 90);

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "B-{0:00}", mark++),
                MemberGroup = "Beams",
                Description = "Beam Top Through Bars (Anchored Ld)",
                ShapeCode = "21 (L-End)",
                DiaMm = beam.TopBarDiaMm,
                MemberCount = beams.Count,
                BarsPerMember = (int)Math.Round(beams.Average(x => x.TopThruCount)),
                GrossLengthMm = grossTopThruLen,
                BendDeductionMm = bendDedTopThru,
                CuttingLengthMm = Math.Round(grossTopThruLen - bendDedTopThru, 0)
            });

            // beamTop_Extra
            int avgTopEx = (int)Math.Round(beams.Average(x => x.TopExtraLeftCount + x.TopExtraRightCount));
            // The average counts extras at both supports of each beam together. Example: one beam
            // with 2 + 2 extras and one with none averages 2.
            if (avgTopEx > 0)
            {
                double grossTopExtraLen = 0.30 * avgSpanMm + ldM_T; // Extra top bars extending 0.30L from support
                double bendDedTopExtra = InRebar.BendDeductionMm(beam.TopBarDiaMm, 90);

                bbs.Add(new BbsRow
                {
                    BarMark = string.Format(Inv, "B-{0:00}", mark++),
                    MemberGroup = "Beams",
                    Description = "Beam Top Support Extra (0.30L + Ld)",
                    ShapeCode = "11 (L-Bar)",
                    DiaMm = beam.TopBarDiaMm,
                    MemberCount = beams.Count,
                    BarsPerMember = avgTopEx,
                    GrossLengthMm = grossTopExtraLen,
                    BendDeductionMm = bendDedTopExtra,
                    CuttingLengthMm = Math.Round(grossTopExtraLen - bendDedTopExtra, 0)
                });
            }

            // beamBot_Through
            double ldM_B = InRebar.DevelopmentLengthTensionMm(beam.BotBarDiaMm, meta.FckMpa, meta.FyMpa);
            // Bottom through bars mirror the top bars, but use the bottom bar diameter for both Ld
            // and the bends.
            double grossBotThruLen = avgSpanMm + 2.0 * ldM_B;
            double bendDedBotThru = 2.0 * InRebar.BendDeductionMm(beam.BotBarDiaMm, 90);

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "B-{0:00}", mark++),
                MemberGroup = "Beams",
                Description = "Beam Bottom Through Bars",
                ShapeCode = "21 (L-End)",
                DiaMm = beam.BotBarDiaMm,
                MemberCount = beams.Count,
                BarsPerMember = (int)Math.Round(beams.Average(x => x.BotThruCount)),
                GrossLengthMm = grossBotThruLen,
                BendDeductionMm = bendDedBotThru,
                CuttingLengthMm = Math.Round(grossBotThruLen - bendDedBotThru, 0)
            });

            // beamStirrups_2L
            int stirDia = beam.StirrupDiaMm;
            // Core sizes subtract the beam cover per face, with floors of 150 mm wide and 200 mm
            // deep.
            double coreBeamB = Math.Max(150.0, beam.WidthMm - 2.0 * coverB);
            double coreBeamD = Math.Max(200.0, beam.DepthMm - 2.0 * coverB);
            double hookExtStir = InRebar.SeismicHookExtensionMm(stirDia);
            double grossStirLen = 2.0 * (coreBeamB + coreBeamD) + 2.0 * hookExtStir;
            double bendDedStir = 3.0 * InRebar.BendDeductionMm(stirDia, 90) + 2.0 * InRebar.BendDeductionMm(stirDia, 135);
            double cutStirLen = Math.Max(450.0, grossStirLen - bendDedStir);
            double avgStirSpacing = (beam.StirrupHingeSpacingMm + beam.StirrupMidSpacingMm) / 2.0;
            // The stirrup count is the average span over the mean of hinge and mid spacing, plus
            // two. Example: 5000 mm at (100 + 150)/2 = 125 gives 40 + 2 = 42 stirrups per beam.
            int stirsPerBeam = (int)Math.Ceiling(avgSpanMm / avgStirSpacing) + 2;

            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "BS-{0:00}", mark++),
                MemberGroup = "Beams",
                Description = "Beam 2L Closed Stirrups (IS 13920 135-deg)",
                ShapeCode = "51 (Stirrup)",
                DiaMm = stirDia,
                MemberCount = beams.Count,
                BarsPerMember = stirsPerBeam,
                GrossLengthMm = grossStirLen,
                BendDeductionMm = bendDedStir,
                CuttingLengthMm = Math.Round(cutStirLen, 0)
            });
        }

        // --- E. Slabs: One-Way & Two-Way Main Bars ---
        foreach (var slab in slabs)
        {
            // Slabs with zero panels, such as the flat slab template, add no bars.
            if (slab.PanelCount > 0)
            {
                // Main (Short Span): Ly / spacing + 1
                int barsPerPanelShort = (int)Math.Ceiling((slab.LyM * 1000.0) / slab.SpacingMm) + 1;
                // The anchorage allowance is 0.42 times the slab thickness less 40 mm, with an 80
                // mm floor. Example: 150 mm gives 0.42 × 110 = 46.2 mm.
                double ldMs = 0.42 * Math.Max(80.0, slab.ThicknessMm - 40.0);
                double grossShortLen = (slab.LxM * 1000.0) + 300.0 + ldMs; // Lx + Ld (end anchors)
                // Example for S1: 35 bars per panel from ceil(5000/150) + 1, with gross length
                // 4500 + 300 + 46.2 = 4846.2 mm, less two 45-degree crank deductions.
                double bendDedShort = 2.0 * InRebar.BendDeductionMm(slab.BarDiaMm, 45);

                bbs.Add(new BbsRow
                {
                    BarMark = string.Format(Inv, "SL-{0:00}", mark++),
                    MemberGroup = "Slabs",
                    Description = slab.Mark + " Main Cranked Bars (Short Span)",
                    ShapeCode = "37 (Cranked)",
                    DiaMm = slab.BarDiaMm,
                    MemberCount = slab.PanelCount,
                    BarsPerMember = barsPerPanelShort,
                    GrossLengthMm = grossShortLen,
                    BendDeductionMm = bendDedShort,
                    CuttingLengthMm = Math.Round(grossShortLen - bendDedShort, 0)
                });

                // Distribution (Long Span): Lx / (spacing + 25) + 1
                int barsPerPanelLong = (int)Math.Ceiling((slab.LxM * 1000.0) / (slab.SpacingMm + 25)) + 1;
                // Distribution bars are always 8 mm, spaced 25 mm wider than the main bars.
                // Example for S1: ceil(4500/175) + 1 = 27 bars, each 5000 + 300 = 5300 mm.
                double grossLongLen = (slab.LyM * 1000.0) + 300.0; // Straight bar with laps/anchorage
                
                bbs.Add(new BbsRow
                {
                    BarMark = string.Format(Inv, "SL-{0:00}", mark++),
                    MemberGroup = "Slabs",
                    Description = slab.Mark + " Distribution / Long Span Bars",
                    ShapeCode = "00 (Straight)",
                    DiaMm = 8,
                    MemberCount = slab.PanelCount,
                    BarsPerMember = barsPerPanelLong,
                    GrossLengthMm = grossLongLen,
                    BendDeductionMm = 0.0,
                    CuttingLengthMm = Math.Round(grossLongLen, 0)
                });
            }
        }

        // --- F. Shear Walls: Web V&H & Boundary Elements ---
        if (walls.Count > 0)
        {
            // Web and boundary sizes come from the first wall row and apply to every wall row in
            // the count.
            var wall = walls[0];
            double ldWebM = InRebar.DevelopmentLengthTensionMm(wall.WebBarDiaMm, meta.FckMpa, meta.FyMpa);

            // Verticals (single continuous story height with lap of Ld)
            int avgVertPerWall = 2 * ((int)Math.Ceiling(wall.LengthMm / wall.WebSpacingMm) + 1);
            // A vertical bar spans one story plus one tension lap. Two curtains double the count:
            // 3600/200 gives 19 per curtain and 38 per wall.
            double grossVertLen = (wall.HeightM * 1000.0) + ldWebM;
            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "SW-{0:00}", mark++),
                MemberGroup = "Shear Walls",
                Description = "Shear Wall Web Verticals (2 Curtains)",
                ShapeCode = "00 (Straight+Lap)",
                DiaMm = wall.WebBarDiaMm,
                MemberCount = walls.Count,
                BarsPerMember = avgVertPerWall,
                GrossLengthMm = grossVertLen,
                BendDeductionMm = 0.0,
                CuttingLengthMm = Math.Round(grossVertLen, 0)
            });

            // Horizontals
            int avgHorizPerWall = 2 * ((int)Math.Ceiling(wall.HeightM * 1000.0 / wall.WebSpacingMm) + 1);
            // A horizontal bar spans the wall length plus 600 mm into the ends, less two 90-degree
            // bends. Example: 3.0 m at 200 gives 16 per curtain and 32 per wall, each 4200 mm
            // gross.
            double grossHorizLen = wall.LengthMm + 600.0; // Extends into boundary elements with 90-deg hooks
            double bendDedHoriz = 2.0 * InRebar.BendDeductionMm(wall.WebBarDiaMm, 90);
            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "SW-{0:00}", mark++),
                MemberGroup = "Shear Walls",
                Description = "Shear Wall Web Horizontals (Anchored)",
                ShapeCode = "21 (U-End)",
                DiaMm = wall.WebBarDiaMm,
                MemberCount = walls.Count,
                BarsPerMember = avgHorizPerWall,
                GrossLengthMm = grossHorizLen,
                BendDeductionMm = bendDedHoriz,
                CuttingLengthMm = Math.Round(grossHorizLen - bendDedHoriz, 0)
            });
            
            // Boundary Element Longs
            double ldBoundM = InRebar.DevelopmentLengthCompressionMm(wall.BoundaryBarDiaMm, meta.FckMpa, meta.FyMpa);
            double grossBeLongLen = (wall.HeightM * 1000.0) + ldBoundM;
            // Two boundary elements per wall are assumed, so 8 bars give 16 per wall per story.
            int totalBeBars = wall.BoundaryBarCount * 2; // At least 2 boundary elements per wall
            bbs.Add(new BbsRow
            {
                BarMark = string.Format(Inv, "BE-{0:00}", mark++),
                MemberGroup = "Shear Walls",
                Description = "Boundary Element Main Bars (IS 13920 10.4)",
                ShapeCode = "00 (Straight+Lap)",
                DiaMm = wall.BoundaryBarDiaMm,
                MemberCount = walls.Count,
                BarsPerMember = totalBeBars,
                GrossLengthMm = grossBeLongLen,
                BendDeductionMm = 0.0,
                CuttingLengthMm = Math.Round(grossBeLongLen, 0)
            });
        }

        return bbs;
    }

    // =========================================================================
    // 4. BILL OF QUANTITIES & INTENSITY
    // =========================================================================
    private static List<BoqRow> BuildBoq(ProjectMeta meta, List<ColumnCell> columns, List<BeamRow> beams, List<SlabRow> slabs, List<ShearWallRow> walls, List<FoundationRow> foundations, List<BbsRow> bbs)
    {
        // Every element row is labelled with the single project grade, even where sections carry
        // their own fck.
        string grade = string.Format(Inv, "M{0:0}", meta.FckMpa);

        // Only foundations with a nonzero count contribute concrete, as plan area times depth
        // times count.
        double concFdn = foundations.Where(f => f.Count > 0).Sum(f => f.Count * (f.LengthMm / 1000.0) * (f.WidthMm / 1000.0) * (f.DepthMm / 1000.0));
        // Column concrete sums each story cell's cross-section times its height. Areas are in mm²,
        // hence the division by 1e6.
        double concCol = columns.Sum(c => ((c.IsCircular ? (Math.PI * c.WidthMm * c.WidthMm / 4.0) : (c.WidthMm * c.DepthMm)) / 1e6) * c.HeightM);
        // Beam concrete uses width times depth times clear span per row, with no deduction at slab
        // or column overlaps.
        double concBeam = beams.Sum(b => (b.WidthMm / 1000.0) * (b.DepthMm / 1000.0) * (b.ClearSpanMm / 1000.0));
        double concSlab = slabs.Where(s => s.PanelCount > 0).Sum(s => s.PanelCount * s.LxM * s.LyM * (s.ThicknessMm / 1000.0));
        double concWall = walls.Sum(w => (w.ThicknessMm / 1000.0) * (w.LengthMm / 1000.0) * w.HeightM);

        // Steel is summed by matching the MemberGroup strings set in BuildIs2502Bbs. Renaming a
        // group there without renaming it here drops that steel from the BOQ.
        double steelFdn = bbs.Where(x => x.MemberGroup == "Foundations").Sum(x => x.TotalWeightKg);
        double steelCol = bbs.Where(x => x.MemberGroup == "Columns").Sum(x => x.TotalWeightKg);
        double steelBeam = bbs.Where(x => x.MemberGroup == "Beams").Sum(x => x.TotalWeightKg);
        double steelSlab = bbs.Where(x => x.MemberGroup == "Slabs").Sum(x => x.TotalWeightKg);
        double steelWall = bbs.Where(x => x.MemberGroup == "Shear Walls").Sum(x => x.TotalWeightKg);

        return new List<BoqRow>
        {
            new BoqRow { Element = "Foundations / Pile Caps", ConcreteGrade = grade, ConcreteM3 = concFdn, SteelKg = steelFdn },
            new BoqRow { Element = "Columns", ConcreteGrade = grade, ConcreteM3 = concCol, SteelKg = steelCol },
            new BoqRow { Element = "Beams", ConcreteGrade = grade, ConcreteM3 = concBeam, SteelKg = steelBeam },
            new BoqRow { Element = "Slabs", ConcreteGrade = grade, ConcreteM3 = concSlab, SteelKg = steelSlab },
            new BoqRow { Element = "Shear Walls & Boundary Elem.", ConcreteGrade = grade, ConcreteM3 = concWall, SteelKg = steelWall }
        };
    }

    /// <summary>
    /// Takes the bounding box of the centerlines when at least four exist and both spans exceed 2
    /// m. Otherwise it returns a fixed 135 m², which equals the template grid's 15 m by 9 m box.
    /// </summary>
    private static double EstimateFootprintSqM(List<CenterlinePoint> pts, List<ColumnCell> cols)
    {
        if (pts.Count >= 4)
        {
            double dx = pts.Max(p => p.XMm) - pts.Min(p => p.XMm);
            double dy = pts.Max(p => p.YMm) - pts.Min(p => p.YMm);
            if (dx > 2000.0 && dy > 2000.0) return (dx / 1000.0) * (dy / 1000.0);
        }
        return 135.0; // Default 15m x 9m
    }

    // =========================================================================
    // 5. DXF WRITER ENGINE (Structured ASCII CAD Format)
    // =========================================================================
    private static string BuildS001GeneralNotesDxf(ProjectMeta meta, List<StoryInfo> stories)
    {
        // Sheet coordinates are millimetres on an 841 by 594 sheet, with the origin at the bottom
        // left. Content is laid out downward from y = 555, and the title block occupies the bottom
        // 81 mm.
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S001", "GENERAL STRUCTURAL NOTES, COVER & SP 34 DETAILING");

        // The left column holds the codes, specifications and detailing notes; the right column,
        // from x = 430, holds the cover and Ld tables. Each keeps its own running y.
        double x = 25.0;
        double rightX = 430.0;
        double ly = 555.0;

        d.AddSectionHeading(x, ref ly, "1. GOVERNING BIS CODES & STANDARDS (INDIA EDITION)");
        d.AddBullet(x, ref ly, "Plain & Reinforced Concrete: IS 456:2000 (Amendments 1 to 5).");
        d.AddBullet(x, ref ly, "Earthquake Resistant Design: IS 1893 (Part 1):2016 (Active BIS Standard).");
        d.AddBullet(x, ref ly, "Ductile Detailing of RC Structures: IS 13920:2016 (SMRF / Ductile Shear Walls).");
        d.AddBullet(x, ref ly, "Tall Concrete Buildings (50m-250m): IS 16700:2023 (Dual Stiffness Models).");
        d.AddBullet(x, ref ly, "Design Loads: IS 875 (Parts 1-5; Part 3:2015 Wind Loads).");
        d.AddBullet(x, ref ly, "TMT Reinforcement Steel: IS 1786:2008 (" + meta.SteelGradeLabel + ", Es = 200,000 MPa).");
        d.AddBullet(x, ref ly, "Bar Bending Schedule & Detailing: IS 2502:1963 & SP 34:1987.");
        d.AddBullet(x, ref ly, "Municipal Bye-Law: " + meta.Municipal.Name + " — " + meta.Municipal.ByeLaw);

        // The gap between sections is taken from the running y before each new heading.
        ly -= 6.0;
        d.AddSectionHeading(x, ref ly, "2. CONCRETE & TMT STEEL SPECIFICATIONS");
        double ec = InConcrete.EcMpa(meta.FckMpa);
        var specRows = new List<string[]> {
            new[] { "Concrete Grade (Superstructure)", string.Format(Inv, "M{0:0} (fck={0:0} MPa, Ec={1:0} MPa)", meta.FckMpa, ec) },
            new[] { "TMT Reinforcement (IS 1786)", string.Format(Inv, "{0} (fy={1:0} MPa, Elong. >= 14.5%)", meta.SteelGradeLabel, meta.FyMpa) },
            new[] { "Partial Safety Factors (IS 456)", "gamma_c = 1.50 (Concrete), gamma_s = 1.15 (Steel)" },
            new[] { "Seismic Zone & Exposure", string.Format(Inv, "{0} (Z={1:0.00}) | Exposure: {2}", meta.Zone, meta.ZoneZ, meta.Exposure) },
            new[] { "PCC Leveling Course", "100 mm thick M10 PCC below all footings / pile caps" }
        };
        // AddTable returns the y below its last drawn row, and the next section starts from there.
        ly = d.AddTable(x, ly, new[] { 145.0, 240.0 }, new[] { "Parameter", "Specification" }, specRows, 6.5);

        ly -= 8.0;
        d.AddSectionHeading(x, ref ly, "3. IS 13920:2016 DUCTILE DETAILING & 135-DEG SEISMIC HOOKS");
        d.AddBullet(x, ref ly, "All beam stirrups & column ties shall have 135-deg hooks with extension = max(10d, 75 mm).");
        d.AddBullet(x, ref ly, "Beam plastic hinge zone = 2d from column face; stirrup spacing <= min(d/4, 8*db, 100 mm).");
        d.AddBullet(x, ref ly, "Column confinement zone lo = max(D, clear height/6, 450 mm) at both ends.");
        d.AddBullet(x, ref ly, "Column lap splices ONLY in mid-half of clear height; stagger <= 50% bars at any section.");
        d.AddBullet(x, ref ly, "Strong-Column / Weak-Beam: Sum(Mc) >= 1.4 * Sum(Mb) at every beam-column joint.");
        d.AddBullet(x, ref ly, "Shear wall boundary elements required where extreme fiber compression > 0.20*fck (Cl. 10.4).");

        // The right column restarts at the same top y as the left one.
        double ry = 555.0;
        d.AddSectionHeading(rightX, ref ry, "4. NOMINAL CLEAR COVER (IS 456:2000 TABLE 16 & CL. 26.4.2)");
        var coverRows = new List<string[]> {
            new[] { "Slabs", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Slab) + " mm", "Min 20 mm (IS 456 T16)" },
            new[] { "Beams", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Beam) + " mm", "Min 25 mm (IS 456 T16)" },
            new[] { "Columns", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Column) + " mm", "Min 40 mm (IS 456 Cl. 26.4.2.1)" },
            new[] { "Shear Walls", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.ShearWall) + " mm", "Min 25 mm / Exposure" },
            new[] { "Isolated Footings", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.Footing) + " mm", "Min 50 mm (on 100mm PCC)" },
            new[] { "Pile Caps", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.PileCap) + " mm", "Min 75 mm (IS 2911 / IS 456)" },
            new[] { "Retaining Walls", InConcrete.NominalCoverMm(meta.Exposure, InMemberType.RetainingWall) + " mm", "45 mm earth face / Exposure" }
        };
        // Each cover value is recomputed from the exposure class, so the printed covers match
        // those the BBS used for core sizes.
        ry = d.AddTable(rightX, ry, new[] { 120.0, 70.0, 195.0 }, new[] { "Member", "Nominal Cover", "Code Basis (" + meta.Exposure + ")" }, coverRows, 6.5);

        ry -= 10.0;
        d.AddSectionHeading(rightX, ref ry, string.Format(Inv, "5. DEVELOPMENT LENGTH Ld & LAP SPLICE TABLE (M{0:0}, {1})", meta.FckMpa, meta.SteelGradeLabel));
        var ldRows = new List<string[]>();
        // Builds one Ld row per standard bar diameter from InRebar, using the project fck and fy.
        foreach (var spec in InRebar.StandardBars)
        {
            double ldTen = InRebar.DevelopmentLengthTensionMm(spec.DiaMm, meta.FckMpa, meta.FyMpa);
            double ldComp = InRebar.DevelopmentLengthCompressionMm(spec.DiaMm, meta.FckMpa, meta.FyMpa);
            double hook135 = InRebar.SeismicHookExtensionMm(spec.DiaMm);
            // The lap length is 1.3 times the tension Ld rounded up to 10 mm. Example: an Ld of
            // 470 gives 611, printed as 620.
            ldRows.Add(new[] {
                spec.DiaMm + " mm",
                spec.WeightKgPerM.ToString("0.000", Inv),
                ldTen.ToString("0", Inv) + " mm",
                ldComp.ToString("0", Inv) + " mm",
                (Math.Ceiling(1.3 * ldTen / 10.0) * 10.0) + " mm",
                hook135.ToString("0", Inv) + " mm"
            });
        }
        // The six widths sum to 385 mm, which fits inside the sheet border from x = 430.
        ry = d.AddTable(rightX, ry, new[] { 55.0, 58.0, 68.0, 68.0, 72.0, 64.0 }, new[] { "Dia", "kg/m", "Ld (Tens.)", "Ld (Comp.)", "Lap (1.3Ld)", "135d Hook" }, ldRows, 6.5);
        ry -= 8.0;
        d.AddText(rightX, ry, 2.5, "S-TEXT", "Note: Ld = (phi * 0.87*fy) / (4 * 1.6 * tau_bd) per IS 456 Cl. 26.2.1. Stagger laps >= 1.3*Ld.");

        return d.Build();
    }

    private static string BuildS101CenterlineFoundationDxf(ProjectMeta meta, List<CenterlinePoint> centerlines, List<FoundationRow> foundations)
    {
        // The left side holds the coordinate and foundation tables; the right side holds a
        // schematic plan of the centerlines, not drawn to scale.
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S101", "COLUMN CENTERLINE PLAN & FOUNDATION / PILE CAP SCHEDULE");

        double y = 555.0;
        d.AddSectionHeading(25.0, ref y, "1. COLUMN CENTERLINE COORDINATE TABLE (ORIGIN 0,0 AT GRID A-1)");
        var coordRows = new List<string[]>();
        // Only the first 18 points are tabulated, so that the foundation table starting at y = 315
        // does not overlap.
        foreach (var pt in centerlines.Take(18))
        {
            coordRows.Add(new[] { pt.ColMark, pt.GridRef, pt.XMm.ToString("0", Inv), pt.YMm.ToString("0", Inv), pt.SizeLabel, pt.FdnMark });
        }
        y = d.AddTable(25.0, y, new[] { 55.0, 55.0, 68.0, 68.0, 75.0, 55.0 }, new[] { "Col Mark", "Grid", "X (mm)", "Y (mm)", "Size (mm)", "Fdn" }, coordRows, 6.5);

        // Visual Centerline Map (Right)
        double mx = 435.0, my = 345.0, mw = 365.0, mh = 205.0;
        d.AddText(mx, my + mh + 4.0, 3.5, "S-TITLE", "SCHEMATIC COLUMN CENTERLINE & FOOTING LAYOUT (NTS)");
        d.AddRect(mx, my, mw, mh, "S-GRID");

        if (centerlines.Count > 0)
        {
            // The extents of all centerlines set the scale of the schematic, but only the first 30
            // points are drawn.
            double minX = centerlines.Min(p => p.XMm), maxX = centerlines.Max(p => p.XMm);
            double minY = centerlines.Min(p => p.YMm), maxY = centerlines.Max(p => p.YMm);
            // Spans are floored at 1000 mm, so a single row or column of points does not divide by
            // zero.
            double rgW = Math.Max(1000.0, maxX - minX), rgH = Math.Max(1000.0, maxY - minY);

            foreach (var pt in centerlines.Take(30))
            {
                // Each point maps linearly into the box with a 25 mm margin. Example: X at the
                // maximum lands at mx + 25 + (mw − 50).
                double vx = mx + 25.0 + ((pt.XMm - minX) / rgW) * (mw - 50.0);
                double vy = my + 25.0 + ((pt.YMm - minY) / rgH) * (mh - 50.0);
                d.AddRect(vx - 6.0, vy - 6.0, 12.0, 12.0, "S-TABL");
                d.AddRect(vx - 2.2, vy - 2.2, 4.4, 4.4, "S-REBAR");
                d.AddText(vx + 7.5, vy + 1.0, 2.2, "S-TEXT", pt.ColMark + "/" + pt.FdnMark);
            }
        }

        // The foundation table starts at a fixed y. A coordinate table long enough to pass below
        // it would overlap, which the 18-row cap keeps from happening.
        double fdnY = 315.0;
        d.AddSectionHeading(25.0, ref fdnY, "2. FOOTING / RAFT / PILE CAP SCHEDULE (IS 456 / IS 2911 / IS 2950)");
        var fdnRows = new List<string[]>();
        foreach (var f in foundations)
        {
            fdnRows.Add(new[] {
                f.Mark, f.TypeLabel,
                string.Format(Inv, "{0:0}x{1:0}x{2:0}", f.LengthMm, f.WidthMm, f.DepthMm),
                f.DesignLoadKn.ToString("0", Inv) + " kN",
                f.CapacityNote, f.BotMeshCallout, f.TopMeshCallout, f.Notes
            });
        }
        // The row height here is 7.2 mm, slightly larger than in other tables, for these longer
        // text cells.
        fdnY = d.AddTable(25.0, fdnY, new[] { 48.0, 118.0, 92.0, 62.0, 115.0, 115.0, 110.0, 130.0 }, new[] { "Mark", "Foundation Type", "L x B x D (mm)", "Load", "SBC / Pile", "Bottom Mesh", "Top Mesh", "Notes" }, fdnRows, 7.2);
        fdnY -= 8.0;
        d.AddBullet(25.0, ref fdnY, string.Format(Inv, "Net SBC = {0:0} kPa (allow +25% for seismic on non-liquefiable Type I/II soil per IS 1893 Table 1).", meta.SbcKpa));
        // The printed pile spacing is recomputed from InFoundation, so it matches the value used
        // to size PC1.
        d.AddBullet(25.0, ref fdnY, string.Format(Inv, "Bored cast-in-situ piles (if adopted): Dia {0:0} mm, Safe Capacity {1:0} kN, Min Spacing = 3.0D ({2:0} mm) per IS 2911.", meta.PileDiaMm, meta.PileCapacityKn, InFoundation.MinPileSpacingMm(meta.PileDiaMm, false)));

        return d.Build();
    }

    private static string BuildS102ColumnScheduleDxf(ProjectMeta meta, List<StoryInfo> stories, List<ColumnCell> columns)
    {
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S102", "COLUMN SCHEDULE (MARK x FLOOR LEVEL MATRIX — IS 13920)");

        double y = 555.0;
        d.AddSectionHeading(25.0, ref y, "1. COLUMN REINFORCEMENT SCHEDULE (MAIN BARS, TIES & CONFINEMENT ZONE lo)");
        var rows = new List<string[]>();
        // Up to 38 cells are listed. AddTable also drops rows that would fall below y = 92, so the
        // visible count can be smaller.
        foreach (var c in columns.Take(38))
        {
            rows.Add(new[] {
                c.Mark, c.Story, FormatDim(c.IsCircular, c.WidthMm, c.DepthMm),
                string.Format(Inv, "M{0:0}", c.FckMpa), c.MainBarCallout, c.TieCallout,
                string.Format(Inv, "lo={0:0} mm", c.ConfinementLoMm), "135-deg hook"
            });
        }
        y = d.AddTable(25.0, y, new[] { 62.0, 95.0, 82.0, 52.0, 95.0, 150.0, 85.0, 95.0 }, new[] { "Col Mark", "Floor Level", "b x D (mm)", "Grade", "Main Bars", "Ties (End / Mid c/c)", "Conf. Zone lo", "Detailing" }, rows, 6.8);

        // Typical Sections
        double secX = 755.0, secY = 490.0;
        d.AddText(secX - 8.0, secY + 52.0, 2.8, "S-TITLE", "TYP. SECTIONS");
        // One typical section is drawn per distinct mark, up to four, using each mark's first
        // cell.
        var typCols = columns.GroupBy(c => c.Mark).Select(g => g.First()).Take(4).ToList();
        for (int i = 0; i < typCols.Count; i++)
        {
            var c = typCols[i];
            double sy = secY - i * 85.0;
            // Sections step down 85 mm from y = 490, so the four allowed sit at 490, 405, 320 and
            // 235. The 110 check stops any that would reach the title block.
            if (sy < 110.0) break;
            d.AddRect(secX, sy, 42.0, 42.0, "S-TABL");
            d.AddRect(secX + 4.0, sy + 4.0, 34.0, 34.0, "S-REBAR");
            // Draw 8 perimeter bars
            double[] bx = { secX + 6, secX + 21, secX + 36 };
            double[] by = { sy + 6, sy + 21, sy + 36 };
            // The section always shows eight bars, on a 3 by 3 grid with the centre left empty,
            // whatever the cell's actual bar count. The count appears only in the callout text.
            for (int r = 0; r < 3; r++) for (int cc = 0; cc < 3; cc++) if (r != 1 || cc != 1) d.AddCircle(bx[r], by[cc], 1.5, "S-REBAR");
            d.AddText(secX, sy - 6.0, 2.4, "S-TEXT", c.Mark + " " + FormatDim(c.IsCircular, c.WidthMm, c.DepthMm));
            d.AddText(secX, sy - 11.0, 2.1, "S-TEXT", c.MainBarCallout);
        }

        return d.Build();
    }

    private static string BuildS103BeamScheduleElevationsDxf(ProjectMeta meta, List<BeamRow> beams)
    {
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S103", "BEAM SCHEDULE & SP 34 LONGITUDINAL ELEVATION (L-SECTION)");

        double y = 555.0;
        d.AddSectionHeading(25.0, ref y, "1. RCC BEAM REINFORCEMENT SCHEDULE (IS 456 / IS 13920 CL. 6)");
        var rows = new List<string[]>();
        // At most 24 beams are listed. The Bottom column prints the mid-span callout, the one that
        // carries any bottom extras.
        foreach (var b in beams.Take(24))
        {
            rows.Add(new[] {
                b.Mark, b.Story, string.Format(Inv, "{0:0}x{1:0}", b.WidthMm, b.DepthMm),
                b.TopLeftCallout, b.TopMidCallout, b.TopRightCallout,
                b.BotMidCallout, b.StirrupCallout, b.SideFaceCallout
            });
        }
        y = d.AddTable(25.0, y, new[] { 68.0, 72.0, 62.0, 105.0, 78.0, 105.0, 95.0, 122.0, 83.0 }, new[] { "Beam Mark", "Floor", "b x D", "Top Left", "Top Mid", "Top Right", "Bottom", "Stirrups (2d Hinge)", "Side Face" }, rows, 6.8);

        // Longitudinal Elevation L-Section
        double ex = 55.0, ey = 145.0, endW = 35.0, spanW = 540.0, beamH = 55.0;
        // The elevation below uses fixed schematic proportions and labels. Its bar lines and
        // spacing notes do not change with the beam data.
        d.AddText(ex, ey + beamH + 48.0, 3.6, "S-TITLE", "2. SCHEMATIC BEAM LONGITUDINAL ELEVATION (L-SECTION — SP 34 / IS 13920 CL. 6)");

        // Left & Right Column Heads
        d.AddRect(ex, ey - 25.0, endW, beamH + 55.0, "S-TABL");
        // The supports are 35 mm wide blocks at both ends of a 540 mm span, drawn taller than the
        // beam.
        d.AddRect(ex + endW + spanW, ey - 25.0, endW, beamH + 55.0, "S-TABL");

        // Beam body
        d.AddLine(ex + endW, ey, ex + endW + spanW, ey, "S-TABL"); // Bottom edge
        d.AddLine(ex + endW, ey + beamH, ex + endW + spanW, ey + beamH, "S-TABL"); // Top edge

        // Top bars (Through + Extra)
        d.AddLine(ex + 10.0, ey + beamH - 6.0, ex + endW + endW + spanW - 10.0, ey + beamH - 6.0, "S-REBAR"); // Through
        d.AddLine(ex + 10.0, ey + beamH - 6.0, ex + 10.0, ey + 8.0, "S-REBAR"); // Left cranked down
        d.AddLine(ex + endW + endW + spanW - 10.0, ey + beamH - 6.0, ex + endW + endW + spanW - 10.0, ey + 8.0, "S-REBAR"); // Right cranked down

        // Top extra bars 0.30L
        double extraL = 0.30 * spanW;
        // The top extras run 0.30 of the drawn span from each support face.
        d.AddLine(ex + 16.0, ey + beamH - 12.0, ex + endW + extraL, ey + beamH - 12.0, "S-REBAR");
        d.AddLine(ex + endW + spanW - extraL, ey + beamH - 12.0, ex + endW + endW + spanW - 16.0, ey + beamH - 12.0, "S-REBAR");

        // Bottom bars (Through + Extra)
        d.AddLine(ex + 14.0, ey + 6.0, ex + endW + endW + spanW - 14.0, ey + 6.0, "S-REBAR"); // Through
        d.AddLine(ex + 14.0, ey + 6.0, ex + 14.0, ey + beamH - 10.0, "S-REBAR"); // Left cranked
        d.AddLine(ex + endW + endW + spanW - 14.0, ey + 6.0, ex + endW + endW + spanW - 14.0, ey + beamH - 10.0, "S-REBAR"); // Right cranked

        // Mid bottom extras (0.15L curtailment)
        double botExMidL = 0.15 * spanW;
        // The bottom extras stop 0.15 of the span short of each support.
        d.AddLine(ex + endW + botExMidL, ey + 12.0, ex + endW + spanW - botExMidL, ey + 12.0, "S-REBAR");

        // 2d Hinge zone stirrups (close spacing)
        double hingeW = 0.22 * spanW;
        // Hinge-zone ticks are 9 mm apart over 0.22 of the span, and mid-span ticks 18 mm apart,
        // so the drawing shows a tighter spacing near supports.
        for (double hx = ex + endW + 8.0; hx <= ex + endW + hingeW; hx += 9.0) d.AddLine(hx, ey + 6.0, hx, ey + beamH - 6.0, "S-GRID");

        // Mid-span stirrups (wider spacing)
        for (double mx = ex + endW + hingeW + 16.0; mx < ex + endW + spanW - hingeW; mx += 18.0) d.AddLine(mx, ey + 6.0, mx, ey + beamH - 6.0, "S-GRID");

        // The right hinge zone mirrors the left, ending 8 mm from the support face.
        for (double hx = ex + endW + spanW - hingeW; hx <= ex + endW + spanW - 8.0; hx += 9.0) d.AddLine(hx, ey + 6.0, hx, ey + beamH - 6.0, "S-GRID");

        // Annotations
        d.AddText(ex + endW + 10.0, ey + beamH + 22.0, 2.6, "S-TEXT", "0.30*L TOP EXTRA (SP 34)");
        d.AddText(ex + endW + spanW * 0.40, ey + beamH + 22.0, 2.6, "S-TEXT", "TOP THRU (MIN 2-#12 CONT.)");
        d.AddText(ex + endW + spanW - extraL, ey + beamH + 22.0, 2.6, "S-TEXT", "0.30*L TOP EXTRA");

        d.AddText(ex + endW + 5.0, ey - 14.0, 2.5, "S-TEXT", "2d HINGE: 8@100 c/c");
        d.AddText(ex + endW + spanW * 0.36, ey - 14.0, 2.5, "S-TEXT", "MIDSPAN: 8@150 c/c | BOT EXTRA (0.15L CURTAIL)");
        d.AddText(ex + endW + spanW - hingeW, ey - 14.0, 2.5, "S-TEXT", "2d HINGE: 8@100 c/c");

        d.AddText(ex + endW + endW + spanW + 12.0, ey + 30.0, 2.5, "S-TEXT", "ANCHOR >= Ld + 10d");
        d.AddText(ex + endW + endW + spanW + 12.0, ey + 20.0, 2.5, "S-TEXT", "(IS 13920 CL. 6.2.5)");
        d.AddText(ex + endW + endW + spanW + 12.0, ey + 8.0, 2.5, "S-TEXT", "NO LAP IN 2d ZONE");

        return d.Build();
    }

    private static string BuildS104SlabShearWallDxf(ProjectMeta meta, List<SlabRow> slabs, List<ShearWallRow> walls)
    {
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S104", "SLAB SCHEDULE & SHEAR WALL / BOUNDARY ELEMENT SCHEDULE");

        double y = 555.0;
        d.AddSectionHeading(25.0, ref y, "1. RCC SLAB SCHEDULE (ONE-WAY / TWO-WAY / FLAT SLAB — IS 456:2000)");
        var sRows = new List<string[]>();
        // Every slab row is listed with no cap, since slabs are always the three templates.
        foreach (var s in slabs)
        {
            sRows.Add(new[] {
                s.Mark, s.SlabType, s.ThicknessMm.ToString("0", Inv) + " mm",
                string.Format(Inv, "{0:0.0}x{1:0.0}m", s.LxM, s.LyM),
                s.ShortBotCallout, s.ShortTopCallout, s.LongBotCallout, s.Notes
            });
        }
        y = d.AddTable(25.0, y, new[] { 45.0, 130.0, 58.0, 72.0, 108.0, 115.0, 108.0, 154.0 }, new[] { "Mark", "Slab Type", "Thick", "Span Lx x Ly", "Short Bot", "Short Top", "Long Bot", "Notes / Cover" }, sRows, 7.2);

        y -= 14.0;
        d.AddSectionHeading(25.0, ref y, "2. SHEAR WALL & BOUNDARY ELEMENT SCHEDULE (IS 13920:2016 CL. 10 & CL. 10.4)");
        var wRows = new List<string[]>();
        // Up to 20 wall rows are listed. The status column shows "Required" for every row that
        // ExtractShearWalls or the templates produced.
        foreach (var w in walls.Take(20))
        {
            wRows.Add(new[] {
                w.Mark, w.Story,
                string.Format(Inv, "{0:0} x {1:0}", w.ThicknessMm, w.LengthMm),
                string.Format(Inv, "M{0:0}", w.FckMpa),
                w.WebCallout, w.BoundaryCallout, w.BoundaryTiesCallout,
                w.BoundaryRequired ? "Required (>0.20*fck)" : "Not Req. (<0.15*fck)"
            });
        }
        // The table starts 14 mm below the slab table, so its position moves with the number of
        // slab rows.
        y = d.AddTable(25.0, y, new[] { 88.0, 78.0, 88.0, 48.0, 132.0, 125.0, 125.0, 106.0 }, new[] { "Wall Pier", "Floor", "tw x Lw (mm)", "Grade", "Web Rebar (2 Curtains)", "Boundary Element (Lb)", "Confining Links", "Cl. 10.4 Status" }, wRows, 7.0);
        y -= 10.0;
        d.AddBullet(25.0, ref y, "IS 13920 Cl. 10.1.5: Minimum web reinforcement rho_v = rho_h >= 0.0025 in 2 curtains for tw >= 200 mm.");
        d.AddBullet(25.0, ref y, "IS 13920 Cl. 10.4.1: Provide confined boundary elements when extreme fiber compressive stress exceeds 0.20*fck; discontinue when < 0.15*fck.");

        return d.Build();
    }

    private static string BuildS105BbsBoqDxf(ProjectMeta meta, List<BbsRow> bbsRows, List<BoqRow> boqRows, double totalConcreteM3, double totalSteelKg, double steelKgPerSqFt)
    {
        var d = new DxfWriter(841.0, 594.0);
        d.AddTitleBlock(meta, "S105", "BAR BENDING SCHEDULE (IS 2502:1963 / SP 34) & CONCRETE/STEEL BOQ");

        double y = 555.0;
        d.AddSectionHeading(25.0, ref y, "1. BAR BENDING SCHEDULE (IS 2502 — EXACT BEND DEDUCTIONS 1d/2d/3d & UNIT WEIGHT d^2/162)");
        var rows = new List<string[]>();
        // Only 22 BBS rows fit the upper table; the HTML package carries the full list.
        foreach (var r in bbsRows.Take(22))
        {
            rows.Add(new[] {
                r.BarMark, r.MemberGroup, r.Description, r.ShapeCode,
                r.DiaMm.ToString(Inv), r.TotalCount.ToString(Inv),
                r.BendDeductionMm.ToString("0", Inv), r.CuttingLengthMm.ToString("0", Inv),
                r.TotalLengthM.ToString("0.0", Inv), r.UnitWeightKgPerM.ToString("0.000", Inv),
                r.TotalWeightKg.ToString("0.0", Inv)
            });
        }
        y = d.AddTable(25.0, y, new[] { 46.0, 74.0, 162.0, 76.0, 34.0, 52.0, 44.0, 62.0, 66.0, 58.0, 72.0 }, new[] { "Mark", "Member", "Description", "Shape Code", "Dia", "Total Nos", "Ded.", "Cut Len", "Tot Len(m)", "d^2/162", "Wt (kg)" }, rows, 6.6);

        // BOQ Table
        double by = Math.Min(y - 12.0, 260.0);
        // The BOQ table starts at 12 mm below the BBS table or at y = 260, whichever is lower, so
        // a short BBS table still leaves the lower block in a fixed place.
        d.AddSectionHeading(25.0, ref by, "2. CONCRETE (m3) & STEEL (MT) BOQ + STEEL INTENSITY INDEX (kg/sq.ft)");
        var boqTblRows = new List<string[]>();
        foreach (var b in boqRows)
        {
            boqTblRows.Add(new[] {
                b.Element, b.ConcreteGrade,
                b.ConcreteM3.ToString("0.0", Inv), b.SteelKg.ToString("0.0", Inv),
                b.SteelMt.ToString("0.000", Inv), b.KgPerM3.ToString("0.0", Inv)
            });
        }
        // The grand total row uses the passed totals, so it matches the result table and HTML
        // exactly.
        boqTblRows.Add(new[] {
            "GRAND TOTAL", string.Format(Inv, "M{0:0}", meta.FckMpa),
            totalConcreteM3.ToString("0.0", Inv), totalSteelKg.ToString("0.0", Inv),
            (totalSteelKg / 1000.0).ToString("0.000", Inv),
            (totalConcreteM3 > 0.01) ? (totalSteelKg / totalConcreteM3).ToString("0.0", Inv) : "-"
        });
        by = d.AddTable(25.0, by, new[] { 155.0, 50.0, 65.0, 72.0, 65.0, 63.0 }, new[] { "Element", "Grade", "Conc (m3)", "Steel (kg)", "Steel (MT)", "kg/m3" }, boqTblRows, 6.8);

        double intensityX = 515.0;
        // The dia-wise table sits beside the BOQ at x = 515 and starts at the same y.
        double intensityY = Math.Min(y - 12.0, 260.0);
        d.AddSectionHeading(intensityX, ref intensityY, "3. DIA-WISE STEEL SUMMARY & INTENSITY");
        var diaRows = new List<string[]>();
        foreach (var spec in InRebar.StandardBars)
        {
            // Weights are summed per standard diameter from all BBS rows, not only the 22 shown
            // above.
            double wtDia = bbsRows.Where(x => x.DiaMm == spec.DiaMm).Sum(x => x.TotalWeightKg);
            // Diameters with no steel are left out of the summary.
            if (wtDia > 0.01) diaRows.Add(new[] { spec.DiaMm + " mm", spec.WeightKgPerM.ToString("0.000", Inv), wtDia.ToString("0.0", Inv), (wtDia / 1000.0).ToString("0.000", Inv) });
        }
        intensityY = d.AddTable(intensityX, intensityY, new[] { 60.0, 65.0, 85.0, 75.0 }, new[] { "Dia", "kg/m", "Weight (kg)", "Weight (MT)" }, diaRows, 6.8);
        intensityY -= 8.0;
        // These lines show the area used for the intensity figure, so the kg/sq.ft value can be
        // checked by hand.
        d.AddText(intensityX, intensityY, 3.0, "S-TITLE", string.Format(Inv, "STEEL INTENSITY: {0:0.00} kg/sq.ft", steelKgPerSqFt));
        d.AddText(intensityX, intensityY - 7.0, 2.5, "S-TEXT", string.Format(Inv, "Built-Up Area: {0:N0} sq.ft ({1:N0} sq.m)", meta.BuiltUpAreaSqFt, meta.BuiltUpAreaSqM));

        return d.Build();
    }

    private static string BuildUnifiedHtmlPackage(ProjectMeta meta, List<StoryInfo> stories,
        List<CenterlinePoint> centerlines, List<ColumnCell> columns, List<BeamRow> beams, List<SlabRow> slabs,
        List<ShearWallRow> walls, List<FoundationRow> foundations, List<BbsRow> bbsRows, List<BoqRow> boqRows,
        double totalConcreteM3, double totalSteelKg, double steelKgPerSqFt)
    {
        // The HTML is built as one string with inline CSS, so the file opens and prints on its
        // own. Every free-text value passes through HtmlEsc; numbers are formatted with the
        // invariant culture.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<title>Indian GFC Schedules &amp; IS 2502 BBS — " + HtmlEsc(meta.ProjectName) + "</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;font-size:12px;color:#1e293b;margin:24px;line-height:1.45;}");
        sb.AppendLine("h1{font-size:20px;color:#0f172a;border-bottom:3px solid #1d4ed8;padding-bottom:6px;}");
        sb.AppendLine("h2{font-size:15px;color:#1e3a8a;margin-top:22px;border-bottom:1px solid #cbd5e1;padding-bottom:4px;page-break-after:avoid;}");
        sb.AppendLine("table{width:100%;border-collapse:collapse;margin:10px 0 16px 0;font-size:11px;}");
        sb.AppendLine("th,td{border:1px solid #cbd5e1;padding:5px 7px;text-align:left;}");
        sb.AppendLine("th{background:#f1f5f9;font-weight:600;color:#0f172a;}");
        sb.AppendLine(".kpi{display:flex;gap:12px;flex-wrap:wrap;margin:12px 0;}");
        sb.AppendLine(".card{background:#f8fafc;border:1px solid #cbd5e1;border-left:4px solid #1d4ed8;padding:8px 12px;min-width:160px;}");
        sb.AppendLine(".card b{display:block;font-size:15px;color:#0f172a;}");
        sb.AppendLine(".disc{background:#fffbeb;border:1px solid #f59e0b;padding:10px;font-size:11px;margin-top:20px;}");
        // The print rules shrink margins and keep headings from being stranded at the bottom of a
        // page.
        sb.AppendLine("@media print{body{margin:10mm;} h2{page-break-before:auto;}}");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<h1>Indian GFC Structural Schedules &amp; IS 2502 Bar Bending Schedule</h1>");
        sb.AppendLine("<p><b>Project:</b> " + HtmlEsc(meta.ProjectName) + " (" + HtmlEsc(meta.ProjectNumber) + ") | <b>City:</b> " + HtmlEsc(meta.CityName) + " | <b>Bye-Law:</b> " + HtmlEsc(meta.Municipal.Name) + " (" + HtmlEsc(meta.Municipal.ByeLaw) + ") | <b>Date:</b> " + HtmlEsc(meta.IssueDate) + "</p>");
        sb.AppendLine("<p><b>SEoR:</b> " + HtmlEsc(meta.SeorName) + " | <b>Proof Consultant:</b> " + HtmlEsc(meta.ProofConsultant) + " | <b>Codes:</b> IS 456:2000, IS 1893:2016, IS 13920:2016, IS 16700:2023, IS 1786:2008, IS 2502:1963, SP 34</p>");

        sb.AppendLine("<div class=\"kpi\">");
        sb.AppendLine("<div class=\"card\">Total Concrete<b>" + totalConcreteM3.ToString("0.0", Inv) + " m&sup3;</b></div>");
        // N0 groups thousands with commas under the invariant culture.
        sb.AppendLine("<div class=\"card\">Total TMT Steel<b>" + (totalSteelKg / 1000.0).ToString("0.00", Inv) + " MT (" + totalSteelKg.ToString("N0", Inv) + " kg)</b></div>");
        sb.AppendLine("<div class=\"card\">Steel Intensity<b>" + steelKgPerSqFt.ToString("0.00", Inv) + " kg/sq.ft</b></div>");
        sb.AppendLine("<div class=\"card\">Built-Up Area<b>" + meta.BuiltUpAreaSqFt.ToString("N0", Inv) + " sq.ft</b></div>");
        sb.AppendLine("<div class=\"card\">Seismic Zone / Grade<b>" + meta.Zone + " (Z=" + meta.ZoneZ.ToString("0.00", Inv) + ") / M" + meta.FckMpa.ToString("0", Inv) + "</b></div>");
        sb.AppendLine("</div>");

        // Sheet 001 Specs
        sb.AppendLine("<h2>S001 — Nominal Cover (IS 456 Table 16) &amp; Development Length Ld (" + HtmlEsc(meta.SteelGradeLabel) + ", M" + meta.FckMpa.ToString("0", Inv) + ")</h2>");
        sb.AppendLine("<table><tr><th>Bar Dia (mm)</th><th>Unit Weight d&sup2;/162 (kg/m)</th><th>Ld Tension (mm)</th><th>Ld Compression (mm)</th><th>Lap Splice 1.3 Ld (mm)</th><th>135&deg; Hook Ext. max(10d, 75)</th></tr>");
        // The HTML Ld table shares the S001 formulas, so both outputs agree.
        foreach (var spec in InRebar.StandardBars)
        {
            double ldT = InRebar.DevelopmentLengthTensionMm(spec.DiaMm, meta.FckMpa, meta.FyMpa);
            double ldC = InRebar.DevelopmentLengthCompressionMm(spec.DiaMm, meta.FckMpa, meta.FyMpa);
            sb.AppendFormat(Inv, "<tr><td>{0} mm</td><td>{1:0.000}</td><td>{2:0}</td><td>{3:0}</td><td>{4:0}</td><td>{5:0} mm</td></tr>",
                spec.DiaMm, spec.WeightKgPerM, ldT, ldC, Math.Ceiling(1.3 * ldT / 10.0) * 10.0, InRebar.SeismicHookExtensionMm(spec.DiaMm));
        }
        sb.AppendLine("</table>");

        // Sheet 101 Foundation
        sb.AppendLine("<h2>S101 — Centerline &amp; Foundation / Pile Cap Schedule</h2>");
        sb.AppendLine("<table><tr><th>Mark</th><th>Type</th><th>L x B x D (mm)</th><th>Load (kN)</th><th>SBC / Pile</th><th>Bottom Mesh</th><th>Top Mesh</th><th>Notes</th></tr>");
        foreach (var f in foundations)
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0}x{3:0}x{4:0}</td><td>{5:0}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td></tr>",
                HtmlEsc(f.Mark), HtmlEsc(f.TypeLabel), f.LengthMm, f.WidthMm, f.DepthMm, f.DesignLoadKn, HtmlEsc(f.CapacityNote), HtmlEsc(f.BotMeshCallout), HtmlEsc(f.TopMeshCallout), HtmlEsc(f.Notes));
        }
        sb.AppendLine("</table>");

        // Sheet 102 Columns
        sb.AppendLine("<h2>S102 — Column Schedule (Mark &times; Floor Level)</h2>");
        sb.AppendLine("<table><tr><th>Mark</th><th>Floor</th><th>b x D (mm)</th><th>Grade</th><th>Main Bars</th><th>Ties (End / Mid)</th><th>Confinement Zone lo</th></tr>");
        // Columns and beams are capped at 60 rows each and walls at 40, more than the DXF sheets
        // allow. The BBS below is not capped at all.
        foreach (var c in columns.Take(60))
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>M{3:0}</td><td>{4}</td><td>{5}</td><td>{6:0} mm</td></tr>",
                HtmlEsc(c.Mark), HtmlEsc(c.Story), HtmlEsc(FormatDim(c.IsCircular, c.WidthMm, c.DepthMm)), c.FckMpa, HtmlEsc(c.MainBarCallout), HtmlEsc(c.TieCallout), c.ConfinementLoMm);
        }
        sb.AppendLine("</table>");

        // Sheet 103 Beams
        sb.AppendLine("<h2>S103 — Beam Schedule &amp; SP 34 Curtailment Criteria</h2>");
        sb.AppendLine("<table><tr><th>Mark</th><th>Floor</th><th>b x D (mm)</th><th>Top Left</th><th>Top Mid</th><th>Top Right</th><th>Bottom</th><th>Stirrups (2d Hinge)</th><th>Side Face</th></tr>");
        foreach (var b in beams.Take(60))
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0}x{3:0}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td></tr>",
                HtmlEsc(b.Mark), HtmlEsc(b.Story), b.WidthMm, b.DepthMm, HtmlEsc(b.TopLeftCallout), HtmlEsc(b.TopMidCallout), HtmlEsc(b.TopRightCallout), HtmlEsc(b.BotMidCallout), HtmlEsc(b.StirrupCallout), HtmlEsc(b.SideFaceCallout));
        }
        sb.AppendLine("</table>");

        // Sheet 104 Slabs & Walls
        sb.AppendLine("<h2>S104 — Slab &amp; Shear Wall / Boundary Element Schedule (IS 13920 Cl. 10.4)</h2>");
        sb.AppendLine("<table><tr><th>Slab Mark</th><th>Type</th><th>Thick (mm)</th><th>Lx x Ly</th><th>Short Bot</th><th>Short Top</th><th>Long Bot</th><th>Notes</th></tr>");
        foreach (var s in slabs)
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0}</td><td>{3:0.0}x{4:0.0}m</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td></tr>",
                HtmlEsc(s.Mark), HtmlEsc(s.SlabType), s.ThicknessMm, s.LxM, s.LyM, HtmlEsc(s.ShortBotCallout), HtmlEsc(s.ShortTopCallout), HtmlEsc(s.LongBotCallout), HtmlEsc(s.Notes));
        }
        sb.AppendLine("</table>");
        sb.AppendLine("<table><tr><th>Wall Pier</th><th>Floor</th><th>tw x Lw (mm)</th><th>Web Rebar (2 Curtains)</th><th>Boundary Element (Lb)</th><th>Confining Links</th></tr>");
        foreach (var w in walls.Take(40))
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0}x{3:0}</td><td>{4}</td><td>{5}</td><td>{6}</td></tr>",
                HtmlEsc(w.Mark), HtmlEsc(w.Story), w.ThicknessMm, w.LengthMm, HtmlEsc(w.WebCallout), HtmlEsc(w.BoundaryCallout), HtmlEsc(w.BoundaryTiesCallout));
        }
        sb.AppendLine("</table>");

        // Sheet 105 BBS & BOQ
        sb.AppendLine("<h2>S105 — Full Bar Bending Schedule (IS 2502:1963 / SP 34)</h2>");
        sb.AppendLine("<table><tr><th>Bar Mark</th><th>Member</th><th>Description</th><th>Shape Code</th><th>Dia (mm)</th><th>Members</th><th>Bars/Mem</th><th>Total Nos</th><th>Bend Ded. (mm)</th><th>Cut Len (mm)</th><th>Total Len (m)</th><th>d&sup2;/162</th><th>Weight (kg)</th></tr>");
        foreach (var r in bbsRows)
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8:0}</td><td>{9:0}</td><td>{10:0.0}</td><td>{11:0.000}</td><td>{12:0.0}</td></tr>",
                HtmlEsc(r.BarMark), HtmlEsc(r.MemberGroup), HtmlEsc(r.Description), HtmlEsc(r.ShapeCode), r.DiaMm, r.MemberCount, r.BarsPerMember, r.TotalCount, r.BendDeductionMm, r.CuttingLengthMm, r.TotalLengthM, r.UnitWeightKgPerM, r.TotalWeightKg);
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>Concrete (m&sup3;) &amp; Steel (MT) BOQ Summary</h2>");
        sb.AppendLine("<table><tr><th>Element</th><th>Grade</th><th>Concrete (m&sup3;)</th><th>Steel (kg)</th><th>Steel (MT)</th><th>Ratio (kg/m&sup3;)</th></tr>");
        foreach (var b in boqRows)
        {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0.0}</td><td>{3:0.0}</td><td>{4:0.000}</td><td>{5:0.0}</td></tr>",
                HtmlEsc(b.Element), HtmlEsc(b.ConcreteGrade), b.ConcreteM3, b.SteelKg, b.SteelMt, b.KgPerM3);
        }
        // Unlike the DXF and result tables, the HTML total shows 0.0 rather than "-" when there is
        // no concrete.
        sb.AppendFormat(Inv, "<tr><th>GRAND TOTAL</th><th>M{0:0}</th><th>{1:0.0}</th><th>{2:0.0}</th><th>{3:0.000}</th><th>{4:0.0}</th></tr>",
            meta.FckMpa, totalConcreteM3, totalSteelKg, totalSteelKg / 1000.0, (totalConcreteM3 > 0.01) ? totalSteelKg / totalConcreteM3 : 0.0);
        sb.AppendLine("</table>");

        // The disclaimer is escaped like other text, so its dash passes through as UTF-8.
        sb.AppendLine("<div class=\"disc\">" + HtmlEsc("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.") + "</div>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    // =========================================================================
    // 6. FORMATTING & MATH UTILITIES
    // =========================================================================
    private static void SelectIndianBars(double asReqMm2, int minCount, bool evenOnly, int minDia, int maxDia, out int bestDia, out int bestCount)
    {
        // The defaults cover the case where no diameter in range fits within 16 bars; then 16 mm
        // is returned with the larger of minCount and 4.
        bestDia = 16; bestCount = Math.Max(minCount, 4);
        double bestExcess = double.MaxValue;
        for (int i = 0; i < InRebar.StandardBars.Length; i++)
        {
            var spec = InRebar.StandardBars[i];
            if (spec.DiaMm < minDia || spec.DiaMm > maxDia) continue;
            // The bar count is the required area over one bar's area, rounded up, but never below
            // the minimum count.
            int n = Math.Max(minCount, (int)Math.Ceiling(asReqMm2 / spec.AreaMm2));
            // Even-only rounding adds one bar to odd counts, used for columns so bars sit
            // symmetrically.
            if (evenOnly && (n % 2 != 0)) n++;
            // Diameters needing more than 16 bars are skipped, which pushes large areas toward
            // larger bars.
            if (n > 16) continue;
            // The score is the fractional over-provision plus 0.02 per bar, so fewer, larger bars
            // win when over-provision is close. Example: 2000 mm² with a 314 mm² bar needs 7,
            // bumped to 8 for even-only, scoring 0.256 + 0.16 = 0.416.
            double ex = (asReqMm2 > 0.0 ? (n * spec.AreaMm2 - asReqMm2) / asReqMm2 : 0.0) + 0.02 * n;
            // A strict less-than keeps the earlier, smaller diameter on ties, given StandardBars'
            // order.
            if (ex < bestExcess) { bestExcess = ex; bestDia = spec.DiaMm; bestCount = n; }
        }
    }

    /// <summary>
    /// Rounds up to the next multiple of step. Example: 540 with step 50 gives 550; an exact
    /// multiple stays.
    /// </summary>
    private static double RoundUpMm(double val, int step) { return Math.Ceiling(val / step) * step; }

    /// <summary>
    /// Circular sections print as D plus the diameter, rectangular ones as width x depth, both in
    /// whole millimetres.
    /// </summary>
    private static string FormatDim(bool isCirc, double bMm, double dMm)
    {
        if (!isCirc) return string.Format(Inv, "{0:0}x{1:0}", bMm, dMm);
        return string.Format(Inv, "D{0:0}", bMm);
    }

    /// <summary>
    /// Unique name first, then the upper-cased STORY|LABEL key built the same way as in
    /// ReadFrameMetas. Both sides must keep identical key construction.
    /// </summary>
    private static FrameMeta LookupFrame(Dictionary<string, FrameMeta> map, string uname, string story, string label)
    {
        if (!string.IsNullOrWhiteSpace(uname) && map.TryGetValue(uname, out FrameMeta f)) return f;
        string compoundKey = (story + "|" + label).ToUpperInvariant();
        if (map.TryGetValue(compoundKey, out f)) return f;
        return null;
    }

    /// <summary>
    /// Returns a column name from the table, or null. An exact match for any candidate is preferred
    /// over substring matches.
    /// </summary>
    private static string FindColumn(Table t, params string[] candidates)
    {
        foreach (string c in candidates) if (t.Has(c)) return c;
        foreach (string c in candidates)
        {
            // The substring pass is case-insensitive and returns the first table column, in table
            // order, that contains the current candidate. Candidates are tried in the order given.
            string match = t.Columns.FirstOrDefault(x => x.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0);
            if (match != null) return match;
        }
        return null;
    }

    /// <summary>
    /// Blank or whitespace-only values are replaced by the fallback; other values are trimmed.
    /// </summary>
    private static string NonEmpty(string v, string fallback) { return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }

    private static void WriteAsciiFile(string path, string content)
    {
        // ASCII encoding turns any character above 127 into a question mark, which is why DXF text
        // is sanitized first.
        File.WriteAllText(path, content, Encoding.ASCII);
    }

    private static void AddFileRow(ResultTable tbl, string sheet, string path, string desc)
    {
        double sizeKb = 0.0;
        // A missing or unreadable file reports 0.0 KB rather than failing the run.
        try { if (File.Exists(path)) sizeKb = new FileInfo(path).Length / 1024.0; } catch { }
        tbl.AddRow(new object[] { sheet, Path.GetFileName(path), desc, sizeKb.ToString("0.0", Inv) });
    }

    private static string HtmlEsc(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // The ampersand must be replaced first. Otherwise the entities produced by the later
        // replacements would have their own ampersands escaped again.
        return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    }

    // =========================================================================
    // INTERNAL C# DRAWING & METADATA CLASSES
    // =========================================================================
    private sealed class ProjectMeta
    {
        /// <summary>
        /// A single instance is created in BuildProjectMeta and then updated in place.
        /// ReadLiveEtabsData may set EtabsVersion and TotalHeightM, and Run sets both built-up
        /// areas, so the sheet builders must run after those steps.
        /// </summary>
        public string ProjectName, ProjectNumber, CityName, SeorName, ProofConsultant, IssueDate;
        public InMunicipalJurisdiction Jurisdiction;
        public InMunicipalProfile Municipal;
        public InSeismicZone Zone;
        public double ZoneZ;
        public InExposureClass Exposure;
        public double FckMpa, FyMpa;
        public string SteelGradeLabel;
        public double SbcKpa, PileDiaMm, PileCapacityKn;
        public double BuiltUpAreaSqFt, BuiltUpAreaSqM;
        public string EtabsVersion, ModelFileName;
        public double TotalHeightM;
    }

    /// <summary>
    /// HeightM is the story height and ElevationM the cumulative top elevation above the base, both
    /// in metres.
    /// </summary>
    private sealed class StoryInfo { public string Name; public double HeightM, ElevationM; }

    /// <summary>
    /// For circular sections, WidthMm and DepthMm both hold the diameter.
    /// </summary>
    private sealed class FrameSectionInfo { public string Name; public bool IsCircular; public double WidthMm, DepthMm, FckMpa; }

    private sealed class FrameMeta
    {
        /// <summary>
        /// Coordinates are global and in millimetres, because frames are read under N-mm units.
        /// LengthM is the only field in metres.
        /// </summary>
        public string UniqueName, Label, Story, SectionName;
        public double LengthM, X1Mm, Y1Mm, Z1Mm, X2Mm, Y2Mm, Z2Mm;
    }

    /// <summary>
    /// XMm and YMm are the column's first end point in plan, and FdnMark links the point to a
    /// FoundationRow mark.
    /// </summary>
    private sealed class CenterlinePoint { public string ColMark, GridRef; public double XMm, YMm; public string SizeLabel, FdnMark; }

    private sealed class ColumnCell
    {
        /// <summary>
        /// One cell is one column mark on one story. IsTemplate marks rows from
        /// PopulateFallbackTemplates rather than design output.
        /// </summary>
        public string Mark, Story, SectionName;
        public bool IsCircular;
        public double WidthMm, DepthMm, FckMpa, AsReqMm2;
        public int BarCount, BarDiaMm, TieDiaMm, TieEndSpacingMm, TieMidSpacingMm;
        public double ConfinementLoMm, HeightM;
        public string MainBarCallout, TieCallout;
        public bool IsTemplate;
    }

    private sealed class BeamRow
    {
        public string Mark, Story, SectionName;
        public double WidthMm, DepthMm, FckMpa, ClearSpanMm;
        /// <summary>
        /// The left and right extras are set equal by both producers. BuildIs2502Bbs adds them
        /// together per beam.
        /// </summary>
        public int TopThruCount, TopExtraLeftCount, TopExtraRightCount, TopBarDiaMm;
        public int BotThruCount, BotExtraMidCount, BotBarDiaMm;
        public int StirrupDiaMm, StirrupHingeSpacingMm, StirrupMidSpacingMm;
        public string TopLeftCallout, TopMidCallout, TopRightCallout, BotLeftCallout, BotMidCallout, BotRightCallout, StirrupCallout, SideFaceCallout;
        public bool IsTemplate;
    }

    private sealed class SlabRow
    {
        /// <summary>
        /// The callouts are display text only. BarDiaMm, SpacingMm, spans and PanelCount are what
        /// the BBS and BOQ calculate from.
        /// </summary>
        public string Mark, SlabType, ShortBotCallout, ShortTopCallout, LongBotCallout, LongTopCallout, Notes;
        public double ThicknessMm, LxM, LyM;
        public int BarDiaMm, SpacingMm, PanelCount;
    }

    private sealed class ShearWallRow
    {
        /// <summary>
        /// BoundaryLenMm and the boundary counts feed the BBS; the callout strings are for display
        /// only.
        /// </summary>
        public string Mark, Story, WebCallout, BoundaryCallout, BoundaryTiesCallout;
        public double ThicknessMm, LengthMm, HeightM, FckMpa, BoundaryLenMm;
        public int WebBarDiaMm, WebSpacingMm, BoundaryBarCount, BoundaryBarDiaMm;
        public bool BoundaryRequired, IsTemplate;
    }

    private sealed class FoundationRow
    {
        /// <summary>
        /// Count is the number of footings of this type, and zero keeps a row out of the BBS and
        /// concrete totals. HasTopMat doubles the mesh bar count.
        /// </summary>
        public string Mark, TypeLabel, BotMeshCallout, TopMeshCallout, Notes;
        public double LengthMm, WidthMm, DepthMm, DesignLoadKn;
        public string CapacityNote;
        public int Count, MainDiaMm, MainSpacingMm;
        public bool HasTopMat;
    }

    private sealed class BbsRow
    {
        public string BarMark, MemberGroup, Description, ShapeCode;
        public int DiaMm, MemberCount, BarsPerMember;
        public double GrossLengthMm, BendDeductionMm, CuttingLengthMm;

        /// <summary>
        /// The totals are derived on read, so changing MemberCount, BarsPerMember or
        /// CuttingLengthMm updates every figure. Example: 6 footings × 44 bars = 264 bars.
        /// </summary>
        public int TotalCount { get { return MemberCount * BarsPerMember; } }
        public double TotalLengthM { get { return (TotalCount * CuttingLengthMm) / 1000.0; } }
        public double UnitWeightKgPerM { get { return InRebar.UnitWeightKgPerM(DiaMm); } }
        /// <summary>
        /// The weight is total metres times the unit weight for the diameter from InRebar. Every
        /// sheet and the BOQ read this property.
        /// </summary>
        public double TotalWeightKg { get { return TotalLengthM * UnitWeightKgPerM; } }
    }

    private sealed class BoqRow
    {
        public string Element, ConcreteGrade;
        public double ConcreteM3, SteelKg;
        /// <summary>
        /// The kg/m3 ratio is 0 whenever concrete is 0.01 m3 or less, which covers groups with no
        /// concrete, such as zero-count foundations.
        /// </summary>
        public double SteelMt { get { return SteelKg / 1000.0; } }
        public double KgPerM3 { get { return (ConcreteM3 > 0.01) ? (SteelKg / ConcreteM3) : 0.0; } }
    }

    // =========================================================================
    // DXF WRITER ENGINE (Structured ASCII storyboard with real geometry)
    // =========================================================================
    private sealed class DxfWriter
    {
        /// <summary>
        /// The sheet width and height are kept for the border, the title block and the header
        /// extents; entities accumulate separately until Build.
        /// </summary>
        private readonly double _w, _h;
        /// <summary>
        /// Every Add method appends group-code/value line pairs here, in call order. Build then
        /// wraps them in the header and tables.
        /// </summary>
        private readonly StringBuilder _entities = new StringBuilder();

        public DxfWriter(double widthMm, double heightMm) { _w = widthMm; _h = heightMm; }

        /// <summary>
        /// Writes a LINE with code 8 for the layer, 10/20/30 for the start point and 11/21/31 for
        /// the end point. Z is always zero, and coordinates keep up to three decimals.
        /// </summary>
        public void AddLine(double x1, double y1, double x2, double y2, string layer)
        {
            _entities.AppendLine("0").AppendLine("LINE").AppendLine("8").AppendLine(layer)
                     .AppendLine("10").AppendLine(x1.ToString("0.###", Inv)).AppendLine("20").AppendLine(y1.ToString("0.###", Inv)).AppendLine("30").AppendLine("0.0")
                     .AppendLine("11").AppendLine(x2.ToString("0.###", Inv)).AppendLine("21").AppendLine(y2.ToString("0.###", Inv)).AppendLine("31").AppendLine("0.0");
        }

        /// <summary>
        /// A rectangle is four separate lines going around from the lower-left corner, not one
        /// closed polyline.
        /// </summary>
        public void AddRect(double x, double y, double w, double h, string layer)
        {
            AddLine(x, y, x + w, y, layer);
            AddLine(x + w, y, x + w, y + h, layer);
            AddLine(x + w, y + h, x, y + h, layer);
            AddLine(x, y + h, x, y, layer);
        }

        /// <summary>
        /// Writes a CIRCLE with code 40 as the radius.
        /// </summary>
        public void AddCircle(double cx, double cy, double r, string layer)
        {
            _entities.AppendLine("0").AppendLine("CIRCLE").AppendLine("8").AppendLine(layer)
                     .AppendLine("10").AppendLine(cx.ToString("0.###", Inv)).AppendLine("20").AppendLine(cy.ToString("0.###", Inv)).AppendLine("30").AppendLine("0.0")
                     .AppendLine("40").AppendLine(r.ToString("0.###", Inv));
        }

        /// <summary>
        /// Writes single-line TEXT in the STANDARD style at the given height. The text itself goes
        /// under code 1 after sanitizing.
        /// </summary>
        public void AddText(double x, double y, double height, string layer, string text)
        {
            string safe = ToDxfAscii(text);
            // Text that is empty after sanitizing and trimming is skipped, since an empty TEXT
            // entity adds nothing visible.
            if (safe.Length == 0) return;
            _entities.AppendLine("0").AppendLine("TEXT").AppendLine("8").AppendLine(layer).AppendLine("7").AppendLine("STANDARD")
                     .AppendLine("10").AppendLine(x.ToString("0.###", Inv)).AppendLine("20").AppendLine(y.ToString("0.###", Inv)).AppendLine("30").AppendLine("0.0")
                     .AppendLine("40").AppendLine(height.ToString("0.###", Inv)).AppendLine("1").AppendLine(safe);
        }

        /// <summary>
        /// Draws the heading with a 365 mm underline 1.5 mm below it, then moves the caller's y
        /// down 8 mm for the following content.
        /// </summary>
        public void AddSectionHeading(double x, ref double y, string heading)
        {
            AddText(x, y, 3.8, "S-TITLE", heading);
            AddLine(x, y - 1.5, x + 365.0, y - 1.5, "S-TITLE");
            y -= 8.0;
        }

        /// <summary>
        /// Bullets are prefixed with "- ", indented 2 mm, and advance y by 5.6 mm.
        /// </summary>
        public void AddBullet(double x, ref double y, string line)
        {
            AddText(x + 2.0, y, 2.6, "S-TEXT", "- " + line);
            y -= 5.6;
        }

        /// <summary>
        /// Draws a header row and data rows as outlined cells, truncating each cell to fit its
        /// width. It returns the y of the bottom edge, so callers can stack content below.
        /// </summary>
        public double AddTable(double x, double topY, double[] colWidths, string[] headers, List<string[]> rows, double rowH)
        {
            double totalW = colWidths.Sum();
            double y = topY;
            // The header row is drawn first and always, even when there are no data rows.
            AddRect(x, y - rowH, totalW, rowH, "S-TABL");
            double cx = x;
            for (int i = 0; i < colWidths.Length; i++)
            {
                if (i > 0) AddLine(cx, y, cx, y - rowH, "S-TABL");
                AddText(cx + 1.6, y - rowH + 2.0, 2.5, "S-TITLE", TruncateForWidth(headers[i], colWidths[i], 2.5));
                cx += colWidths[i];
            }
            y -= rowH;

            for (int r = 0; r < rows.Count; r++)
            {
                // Rows stop once the next one would dip below y = 92, just above the title block,
                // which reaches up to y = 81. Excess rows are dropped silently.
                if (y - rowH < 92.0) break;
                AddRect(x, y - rowH, totalW, rowH, "S-TABL");
                cx = x;
                var row = rows[r];
                for (int i = 0; i < colWidths.Length; i++)
                {
                    if (i > 0) AddLine(cx, y, cx, y - rowH, "S-TABL");
                    // Short rows get blank trailing cells, and null cells become empty text.
                    string txt = (i < row.Length) ? (row[i] ?? "") : "";
                    AddText(cx + 1.6, y - rowH + 2.0, 2.3, "S-TEXT", TruncateForWidth(txt, colWidths[i], 2.3));
                    cx += colWidths[i];
                }
                y -= rowH;
            }
            return y;
        }

        /// <summary>
        /// Draws the sheet border, an inner frame inset 15 mm, and a 66 mm tall title strip along
        /// the bottom split into four columns. The AddTable cut-off at y = 92 depends on this
        /// height.
        /// </summary>
        public void AddTitleBlock(ProjectMeta meta, string sheetNo, string sheetTitle)
        {
            AddRect(0.0, 0.0, _w, _h, "S-GRID");
            AddRect(15.0, 15.0, _w - 30.0, _h - 30.0, "S-TITLE");

            double tbX = 15.0, tbY = 15.0, tbW = _w - 30.0, tbH = 66.0;
            AddRect(tbX, tbY, tbW, tbH, "S-TITLE");
            
            // The dividers sit at x = 345, 575 and 725, giving project text, project details, a
            // stamp box and the sheet number.
            double tb1 = tbX + 330.0;
            double tb2 = tb1 + 230.0;
            double tb3 = tb2 + 150.0;
            AddLine(tb1, tbY, tb1, tbY + tbH, "S-TITLE");
            AddLine(tb2, tbY, tb2, tbY + tbH, "S-TITLE");
            AddLine(tb3, tbY, tb3, tbY + tbH, "S-TITLE");

            // Column 1: BIS Standards
            AddText(tbX + 4.0, tbY + 56.0, 2.9, "S-TITLE", "INDIAN GFC STRUCTURAL DRAWING — BIS STANDARDS");
            AddText(tbX + 4.0, tbY + 46.0, 2.2, "S-TEXT", "Codes: IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 2502 / SP 34");
            AddText(tbX + 4.0, tbY + 37.0, 2.2, "S-TEXT", "Bye-Law: " + TruncateForWidth(meta.Municipal.Name + " (" + meta.Municipal.ByeLaw + ")", 320.0, 2.2));
            AddText(tbX + 4.0, tbY + 28.0, 2.2, "S-TEXT", "Must be checked & signed by licensed SEoR & Proof Consultant.");
            AddText(tbX + 4.0, tbY + 18.0, 2.1, "S-TEXT", "Model: " + meta.ModelFileName + " (" + meta.EtabsVersion + ")");

            // Column 2: Project Details
            AddText(tb1 + 4.0, tbY + 56.0, 3.3, "S-TITLE", TruncateForWidth(meta.ProjectName, 220.0, 3.3));
            AddText(tb1 + 4.0, tbY + 44.0, 2.6, "S-TEXT", TruncateForWidth(sheetTitle, 220.0, 2.6));
            AddText(tb1 + 4.0, tbY + 33.0, 2.3, "S-TEXT", "Job #: " + meta.ProjectNumber + " | City: " + meta.CityName);
            AddText(tb1 + 4.0, tbY + 23.0, 2.3, "S-TEXT", "Date: " + meta.IssueDate + " | Status: GFC Rev. 0");
            AddText(tb1 + 4.0, tbY + 13.0, 2.2, "S-TEXT", "SEoR: " + TruncateForWidth(meta.SeorName, 195.0, 2.2));

            // Column 3: Stamp
            AddText(tb2 + 8.0, tbY + 56.0, 2.6, "S-TITLE", "SEoR / PROOF CHECK");
            AddRect(tb2 + 10.0, tbY + 8.0, 130.0, 42.0, "S-GRID");
            AddText(tb2 + 18.0, tbY + 28.0, 2.2, "S-GRID", "STAMP & SIGNATURE");

            // Column 4: Sheet No
            AddText(tb3 + 12.0, tbY + 52.0, 2.6, "S-TEXT", "GFC SHEET");
            AddText(tb3 + 14.0, tbY + 24.0, 11.5, "S-TITLE", sheetNo);
        }

        /// <summary>
        /// Assembles the full file: a HEADER with metric measurement and extents set to the sheet
        /// size, TABLES with two linetypes, five layers and one text style, then ENTITIES holding
        /// everything added so far, and EOF.
        /// </summary>
        public string Build()
        {
            var sb = new StringBuilder();
            sb.AppendLine("0").AppendLine("SECTION").AppendLine("2").AppendLine("HEADER")
              .AppendLine("9").AppendLine("$ACADVER").AppendLine("1").AppendLine("AC1009")
              .AppendLine("9").AppendLine("$MEASUREMENT").AppendLine("70").AppendLine("1")
              .AppendLine("9").AppendLine("$EXTMIN").AppendLine("10").AppendLine("0.0").AppendLine("20").AppendLine("0.0").AppendLine("30").AppendLine("0.0")
              .AppendLine("9").AppendLine("$EXTMAX").AppendLine("10").AppendLine(_w.ToString("0.0", Inv)).AppendLine("20").AppendLine(_h.ToString("0.0", Inv)).AppendLine("30").AppendLine("0.0")
              .AppendLine("0").AppendLine("ENDSEC");

            sb.AppendLine("0").AppendLine("SECTION").AppendLine("2").AppendLine("TABLES");
            // The count after code 70 declares two linetype entries, matching the two AppendLType
            // calls below.
            sb.AppendLine("0").AppendLine("TABLE").AppendLine("2").AppendLine("LTYPE").AppendLine("70").AppendLine("2");
            AppendLType(sb, "CONTINUOUS", "Solid line", 0, 0.0);
            AppendLType(sb, "DASHED", "Dashed", 2, 12.0);
            sb.AppendLine("0").AppendLine("ENDTAB");

            // The count after code 70 declares five layers, matching the five AppendLayer calls.
            // Any layer named in an Add call must be one of these five.
            sb.AppendLine("0").AppendLine("TABLE").AppendLine("2").AppendLine("LAYER").AppendLine("70").AppendLine("5");
            AppendLayer(sb, "S-GRID", 8, "DASHED");
            AppendLayer(sb, "S-TEXT", 7, "CONTINUOUS");
            AppendLayer(sb, "S-TABL", 3, "CONTINUOUS");
            AppendLayer(sb, "S-TITLE", 5, "CONTINUOUS");
            AppendLayer(sb, "S-REBAR", 1, "CONTINUOUS");
            sb.AppendLine("0").AppendLine("ENDTAB");

            // This defines the STANDARD text style that every TEXT entity names, with a zero fixed
            // height, so each entity's own height applies.
            sb.AppendLine("0").AppendLine("TABLE").AppendLine("2").AppendLine("STYLE").AppendLine("70").AppendLine("1")
              .AppendLine("0").AppendLine("STYLE").AppendLine("2").AppendLine("STANDARD").AppendLine("70").AppendLine("0")
              .AppendLine("40").AppendLine("0.0").AppendLine("41").AppendLine("1.0").AppendLine("50").AppendLine("0.0")
              .AppendLine("71").AppendLine("0").AppendLine("42").AppendLine("2.5").AppendLine("3").AppendLine("txt.shx")
              .AppendLine("4").AppendLine("").AppendLine("0").AppendLine("ENDTAB")
              .AppendLine("0").AppendLine("ENDSEC");

            // Entities are emitted in the order they were added, so later items draw over earlier
            // ones.
            sb.AppendLine("0").AppendLine("SECTION").AppendLine("2").AppendLine("ENTITIES");
            sb.Append(_entities.ToString());
            sb.AppendLine("0").AppendLine("ENDSEC").AppendLine("0").AppendLine("EOF");

            return sb.ToString();
        }

        /// <summary>
        /// Writes one LTYPE entry. Only a two-dash pattern gets the 8.0 dash and −4.0 gap elements,
        /// giving DASHED its 12.0 total length.
        /// </summary>
        private static void AppendLType(StringBuilder sb, string name, string desc, int dashCount, double patternLen)
        {
            sb.AppendLine("0").AppendLine("LTYPE").AppendLine("2").AppendLine(name).AppendLine("70").AppendLine("0")
              .AppendLine("3").AppendLine(desc).AppendLine("72").AppendLine("65")
              .AppendLine("73").AppendLine(dashCount.ToString(Inv)).AppendLine("40").AppendLine(patternLen.ToString("0.0", Inv));
            if (dashCount == 2) sb.AppendLine("49").AppendLine("8.0").AppendLine("49").AppendLine("-4.0");
        }

        /// <summary>
        /// Each layer gets a color number under code 62 and a linetype name under code 6.
        /// </summary>
        private static void AppendLayer(StringBuilder sb, string name, int color, string ltype)
        {
            sb.AppendLine("0").AppendLine("LAYER").AppendLine("2").AppendLine(name).AppendLine("70").AppendLine("0")
              .AppendLine("62").AppendLine(color.ToString(Inv)).AppendLine("6").AppendLine(ltype);
        }

        /// <summary>
        /// Sanitizes the text, then cuts it to the number of characters estimated to fit and marks
        /// the cut with "..".
        /// </summary>
        private static string TruncateForWidth(string s, double colWidthMm, double textHeightMm)
        {
            string safe = ToDxfAscii(s);
            // Each character is treated as 0.68 of the text height wide, after 3 mm of padding,
            // with at least 4 characters. Example: a 55 mm column at 2.3 mm text gives
            // floor(52/1.564) = 33; a longer string keeps 31 characters plus "..".
            int maxChars = Math.Max(4, (int)Math.Floor((colWidthMm - 3.0) / (textHeightMm * 0.68)));
            if (safe.Length <= maxChars) return safe;
            return safe.Substring(0, Math.Max(1, maxChars - 2)) + "..";
        }

        /// <summary>
        /// Keeps printable ASCII, maps dashes, the multiplication sign, degrees and inequality
        /// signs to ASCII equivalents, and turns every other character into a space.
        /// </summary>
        private static string ToDxfAscii(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // The result is trimmed, so a replaced leading or trailing character disappears,
                // and a string of only non-ASCII characters becomes empty.
                if (c >= 32 && c <= 126) sb.Append(c);
                else if (c == '—' || c == '–') sb.Append('-');
                else if (c == '×') sb.Append('x');
                else if (c == '°') sb.Append(" deg");
                else if (c == '≤') sb.Append("<=");
                else if (c == '≥') sb.Append(">=");
                else sb.Append(' ');
            }
            return sb.ToString().Trim();
        }
    }
}
