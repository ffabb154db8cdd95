/*
 * Builds two India-edition structural reports, a design basis report and a proof-check package,
 * and writes each one as HTML and as Markdown. Run calls BuildReportData, which first reads a live
 * ETABS snapshot (stories, modal ratios, base reactions and design-summary row counts) in kN-m
 * units. It then merges that snapshot with settings and upstream check inputs, computes hand
 * seismic and wind values, and fills a nine-item compliance matrix. The four renderers only read
 * the finished ReportData, so every derived value must be set before any rendering starts. Run
 * then repeats the matrix, the hand checks and the file paths in its ControlResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Text;
using System.Reflection;
using Etabs.Sdk;
using Etabs.Plugins.In;

/// <summary>
/// Indian DBR & IIT/NIT Proof-Check Package – India Edition (IS 456, IS 1893, IS 13920, IS 16700).
/// Generates HTML/Markdown design basis and proof-check reports with hand sanity checks,
/// load combinations, stiffness modifiers, and compliance matrix.
/// </summary>
public class InReport : IControl {
    /// <summary>
    /// Every number written to the reports, tables and folder stamps is formatted with this
    /// culture. That keeps the decimal separator a '.' and the digit grouping the same whatever the
    /// machine's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One row read from the Story Definitions table. HeightM is the story's own height in metres,
    /// because units are switched to kN-m before reading. ElevationM is filled afterwards by
    /// ReadStories as a running total of heights.
    /// </summary>
    private sealed class StoryRow {
        public string   Name;
        public double   HeightM;
        public double   ElevationM;
    }

    /// <summary>
    /// One positive-period row from the modal participating mass ratios table. The UX, UY, RZ and
    /// cumulative values are kept as fractions; the renderers multiply them by 100 to show
    /// percentages.
    /// </summary>
    private sealed class ModeRow {
        public int    Mode;
        public double PeriodS;
        public double Ux, Uy, Rz;
        public double SumUx, SumUy;
    }

    /// <summary>
    /// Per load case, the largest absolute FX, FY and FZ found across all of that case's rows, in
    /// kN.
    /// </summary>
    private sealed class BaseReactionRow {
        public string CaseName;
        public double FxKn, FyKn, FzKn;
    }

    /// <summary>
    /// Holds everything read from the live model. When there is no ETABS connection, or a read
    /// fails, the numbers stay at zero and the lists stay empty. Later code treats a zero as "not
    /// available" and prints N/A or marks the check PENDING.
    /// </summary>
    private sealed class EtabsSnapshot {
        public bool        Connected;
        public string      ModelFileName;
        public string      ConcreteDesignCode;
        public double      TotalHeightM;
        public double      T1;
        public double      TModalX;
        public double      TModalY;
        public double      TTorsion;
        public double      SumUx;
        public double      SumUy;
        /// <summary>
        /// This flag is only set when at least two modes were kept. With fewer modes it stays
        /// false.
        /// </summary>
        public bool        Mode12TranslationalOk;
        /// <summary>
        /// Sum of FZ over every load case classified as dead, so the dead load, self-weight and
        /// superimposed dead cases all add together.
        /// </summary>
        public double      DeadWeightKn;
        public double      LiveWeightKn;
        /// <summary>
        /// The largest FX among EQX/EX cases and the largest FY among EQY/EY cases, as classified
        /// in ReadBaseReactions.
        /// </summary>
        public double      EtabsStaticVxKn;
        public double      EtabsStaticVyKn;
        public double      EtabsDynamicVxKn;
        public double      EtabsDynamicVyKn;
        /// <summary>
        /// Row counts of the IS 456 design summary tables. Each count stays zero when its table
        /// cannot be read.
        /// </summary>
        public int         DesignColumnRows;
        public int         DesignBeamRows;
        public int         DesignWallRows;
        public List<StoryRow>      Stories      = new List<StoryRow>();
        public List<ModeRow>       Modes        = new List<ModeRow>();
        public List<BaseReactionRow> Reactions  = new List<BaseReactionRow>();
    }

    /// <summary>
    /// One row of the compliance matrix. Status holds one of PASS, FAIL, WARNING, PENDING or N/A.
    /// The totals count exact matches of the first four, so N/A rows are counted in none of them.
    /// </summary>
    private sealed class ComplianceItem {
        public string Module;
        public string CheckName;
        public string Clause;
        public string GoverningValue;
        public string Status;
        public string Notes;
    }

    /// <summary>
    /// The single object passed to all four renderers. BuildReportData fills it in a fixed order,
    /// and several fields are derived from fields set earlier.
    /// </summary>
    private sealed class ReportData {
        public string GeneratedUtc;

        public string ProjectName, ProjectNumber, ProjectAddress, ClientName, CityName;
        public InMunicipalJurisdiction Jurisdiction;
        public InMunicipalProfile      Municipal;
        public InCodeVersionProfile    CodeProfile;
        public string Occupancy;
        public double ImportanceI;
        public bool   IsResidential;
        public string SeorName, SeorLicense, FirmName, ProofConsultant;

        public InSeismicZone Zone;
        /// <summary>
        /// Shown in the reports only. The Ah calculation receives the zone enum itself, not this
        /// factor.
        /// </summary>
        public double        ZoneZ;
        public InSoilType    Soil;
        public InSfrsType    Sfrs;
        public double        RFactor;

        public double WindVbMs;
        public double WindK1, WindK2, WindK3, WindK4;
        public double WindVzMs;
        public double WindPzKpa;
        public double WindPdKpa;

        public InExposureClass     Exposure;
        public double              FckMpa;
        public double              FyMpa;
        public string              SteelGrade;
        public string              GeotechRef;
        public double              SbcKpa;
        /// <summary>
        /// The multiplier comes from InFoundation for the soil type. The reports show it next to
        /// the net SBC.
        /// </summary>
        public double              SbcSeismicMultiplier;
        public string              FoundationSystem;
        public double              BaseDimXM, BaseDimYM;

        public double  HeightM;
        public bool    IsTallBuilding;
        /// <summary>
        /// When no height is known, the X and Y periods fall back to fixed 0.65 s and 0.75 s
        /// instead of coming from the empirical formula.
        /// </summary>
        public double  TaX, TaY;
        public double  SaByGX, SaByGY;
        public double  AhX, AhY;
        public double  SeismicWeightWKn;
        public double  HandVbXKn;
        public double  HandVbYKn;

        public double  ConcreteM3;
        /// <summary>
        /// SteelMt is SteelKg divided by 1000, so both are zero when no steel quantity was supplied
        /// upstream.
        /// </summary>
        public double  SteelKg, SteelMt;
        public double  BuiltUpAreaSqFt;
        public double  SteelKgPerSqFt;

        public EtabsSnapshot           Model;
        /// <summary>
        /// These counts are derived from Compliance at the end of BuildComplianceMatrix and drive
        /// Run's pass, warning or fail outcome.
        /// </summary>
        public int PassCount, FailCount, WarnCount, PendingCount;
        public List<ComplianceItem>    Compliance = new List<ComplianceItem>();
    }

    // ---------------------------------------------------------------------
    // MAIN RUN
    // ---------------------------------------------------------------------
    public ControlResult Run(ControlContext ctx) {
        // Any exception anywhere, whether in data collection, folder creation or file writing,
        // returns a Failed result carrying only the message. Files written before the failure are
        // left on disk.
        try {
            ctx.Log("Collecting live ETABS model snapshot and upstream India Edition results...");
            ReportData d = BuildReportData(ctx);

            // CreateDirectory does nothing when the folder already exists. Because the four file
            // names below are fixed, a rerun into the same explicit output folder overwrites the
            // earlier reports.
            string outDir = ResolveOutputFolder(ctx);
            Directory.CreateDirectory(outDir);

            string dbrHtml  = Path.Combine(outDir, "IN-DBR-Design-Basis-Report.html");
            string dbrMd    = Path.Combine(outDir, "IN-DBR-Design-Basis-Report.md");
            string proofHtml= Path.Combine(outDir, "IN-ProofCheck-IIT-Package.html");
            string proofMd  = Path.Combine(outDir, "IN-ProofCheck-IIT-Package.md");

            // UTF8Encoding(false) writes UTF-8 without a byte-order mark. The HTML also declares
            // its charset in a meta tag.
            File.WriteAllText(dbrHtml,  RenderDbrHtml(d),       new UTF8Encoding(false));
            File.WriteAllText(dbrMd,    RenderDbrMarkdown(d),    new UTF8Encoding(false));
            File.WriteAllText(proofHtml,RenderProofCheckHtml(d),  new UTF8Encoding(false));
            File.WriteAllText(proofMd,  RenderProofCheckMarkdown(d),new UTF8Encoding(false));

            ctx.Log("Generated DBR: " + dbrHtml);
            ctx.Log("Generated IIT/NIT Proof-Check Package: " + proofHtml);

            // The enum values (zone) are formatted with their ToString names, and Municipal and
            // CodeProfile must both be non-null at this point.
            string summary = string.Format(Inv,
                "Generated Indian DBR & IIT/NIT Proof-Check Package ({0}, Zone {1}, {2}) — {3} PASS, {4} FAIL, {5} WARNING, {6} PENDING.",
                d.Municipal.Name, d.Zone, d.CodeProfile.CodeName,
                d.PassCount, d.FailCount, d.WarnCount, d.PendingCount);

            // Only FAIL items make the run fail. For example, 0 FAIL, 2 WARNING and 1 PENDING
            // gives an Ok result whose Status is "warning". A matrix with only PASS and N/A items
            // gives "pass".
            var result = d.FailCount > 0 ? ControlResult.Failed(summary) : ControlResult.Ok(summary);
            if (d.FailCount > 0) result.Set("Status", "fail");
            else if (d.WarnCount > 0 || d.PendingCount > 0) result.Set("Status", "warning");
            else result.Set("Status", "pass");

            ResultTable delivT = new ResultTable("Generated Indian DBR & Proof-Check Deliverables",
                new string[] { "Deliverable", "File Path" });
            delivT.AddRow(new object[] { "Design Basis Report (HTML — Print/PDF)",  dbrHtml });
            delivT.AddRow(new object[] { "Design Basis Report (Markdown)",          dbrMd });
            delivT.AddRow(new object[] { "IIT / NIT Proof-Check Package (HTML — Print/PDF)",  proofHtml });
            delivT.AddRow(new object[] { "IIT / NIT Proof-Check Package (Markdown)", proofMd });
            result.AddTable(delivT);

            // Puts the hand calculation beside the ETABS output. Any value that is zero shows as
            // N/A, which is what happens when the model was not connected or the analysis has not
            // been run.
            ResultTable ckT = new ResultTable("Hand Sanity Checks — Seismic Weight & IS 1893 Static Base Shear",
                new string[] { "Check Parameter", "Hand / Code Target", "ETABS Model", "Verification Note" });
            ckT.AddRow(new object[] { "Building Height H / Stories",
                d.HeightM > 0 ? d.HeightM.ToString("0.00", Inv) + " m" : "N/A",
                d.Model.Stories.Count.ToString(Inv) + " stories",
                d.IsTallBuilding ? "IS 16700:2023 Tall Building (> 50 m)" : "Normal Building (<= 50 m)" });
            // The hand seismic weight and the model dead load are shown only when they are
            // positive. With no base reactions read, both fall back to text.
            ckT.AddRow(new object[] { "Seismic Weight W (DL + %LL)",
                d.SeismicWeightWKn > 0 ? d.SeismicWeightWKn.ToString("0.0", Inv) + " kN" : "Not extracted",
                d.Model.DeadWeightKn > 0 ? "DL=" + d.Model.DeadWeightKn.ToString("0.0",Inv) + " kN" : "N/A",
                "IS 1893 Table 10 (25% LL <= 3 kPa, 50% > 3 kPa)" });
            ckT.AddRow(new object[] { "Static Base Shear Vb,X (IS 1893 Cl. 7.6)",
                d.HandVbXKn > 0 ? d.HandVbXKn.ToString("0.0", Inv) + " kN" : "N/A",
                d.Model.EtabsStaticVxKn > 0 ? d.Model.EtabsStaticVxKn.ToString("0.0", Inv) + " kN" : "N/A",
                string.Format(Inv, "Ta,X={0:0.000}s, Sa/g={1:0.00}, Ah,X={2:0.0000}", d.TaX, d.SaByGX, d.AhX) });
            ckT.AddRow(new object[] { "Static Base Shear Vb,Y (IS 1893 Cl. 7.6)",
                d.HandVbYKn > 0 ? d.HandVbYKn.ToString("0.0", Inv) + " kN" : "N/A",
                d.Model.EtabsStaticVyKn > 0 ? d.Model.EtabsStaticVyKn.ToString("0.0", Inv) + " kN" : "N/A",
                string.Format(Inv, "Ta,Y={0:0.000}s, Sa/g={1:0.00}, Ah,Y={2:0.0000}", d.TaY, d.SaByGY, d.AhY) });
            result.AddTable(ckT);

            // This matrix leaves out the Notes column. The notes appear only in the HTML
            // proof-check package.
            ResultTable matT = new ResultTable("IIT / NIT Proof-Check Compliance Matrix",
                new string[] { "Module", "Verification Check", "BIS Clause", "Governing Value", "Status" });
            foreach (var c in d.Compliance) {
                matT.AddRow(new object[] { c.Module, c.CheckName, c.Clause, c.GoverningValue, c.Status });
            }
            result.AddTable(matT);

            result.AddMessage("DBR HTML: " + dbrHtml);
            result.AddMessage("Proof-Check HTML: " + proofHtml);
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // These keys expose the output paths and the four counts to whatever consumes this
            // control's result.
            result.Set("inDbrHtmlPath",       dbrHtml);
            result.Set("inDbrMdPath",         dbrMd);
            result.Set("inProofCheckHtmlPath",proofHtml);
            result.Set("inProofCheckMdPath",  proofMd);
            result.Set("inReportPassCount",   d.PassCount);
            result.Set("inReportFailCount",   d.FailCount);
            result.Set("inReportWarnCount",   d.WarnCount);
            result.Set("inReportPendingCount",d.PendingCount);
            return result;
        }
        catch (Exception ex) {
            // The message is all that reaches the caller; the stack trace is not kept in the
            // result.
            return ControlResult.Failed("Failed to generate Indian DBR / Proof-Check Package: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // DATA COLLECTION
    // ---------------------------------------------------------------------
    static ReportData BuildReportData(ControlContext ctx) {
        // Collects every value the reports need. Settings, upstream inputs and model output are
        // combined with explicit fallbacks, and the derived seismic, wind and quantity values are
        // computed in dependency order.
        var d = new ReportData();
        // The timestamp uses UTC and the invariant culture. Only the proof-check HTML shows it.
        d.GeneratedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", Inv);

        // The snapshot is read first because the height fallback uses TotalHeightM, and the
        // seismic weight uses the dead and live reactions.
        d.Model = ReadEtabsSnapshot(ctx);

        // NonEmpty trims the setting and swaps blank text for the quoted default, so
        // whitespace-only entries count as missing.
        d.ProjectName    = NonEmpty(ctx.GetText("ProjectName", ""), "RCC Multi-Storey Building — Structural Design");
        d.ProjectNumber  = NonEmpty(ctx.GetText("ProjectNumber", ""), "IN-2026-001");
        d.ProjectAddress = NonEmpty(ctx.GetText("ProjectAddress", ""), "To be verified against approved layout plan");
        d.ClientName     = NonEmpty(ctx.GetText("ClientName", ""), "Project Owner / Developer");
        // City comes from the CityName setting, then from the upstream inCity input, and finally
        // from the default city.
        d.CityName       = NonEmpty(ctx.GetText("CityName", ""), ctx.InputText("inCity", "Mumbai"));

        // A blank setting, or one starting with "Auto" in any case, means "use the upstream
        // inMunicipalProfile input". When that input is absent, the city name itself is parsed as
        // the profile.
        string mp  = ctx.GetText("MunicipalProfile", "Auto (from memory)");
        if (string.IsNullOrWhiteSpace(mp) || mp.StartsWith("Auto", StringComparison.OrdinalIgnoreCase))
            mp = ctx.InputText("inMunicipalProfile", d.CityName);
        d.Jurisdiction  = InMunicipalProfile.Parse(mp);
        d.Municipal     = InMunicipalProfile.Get(d.Jurisdiction);
        // The code profile is always IS 1893:2016; no setting or input changes it.
        d.CodeProfile   = InCodeVersionProfile.Get(InCodeVersion.IS_1893_2016);

        d.Occupancy  = NonEmpty(ctx.GetText("Occupancy", ""), "Residential / Commercial (I = 1.0)");
        // The importance factor is parsed out of the occupancy text, so the default description
        // carries its factor inside the string.
        d.ImportanceI= InSeismic.ParseImportanceFactor(d.Occupancy);
        // This is false only when the text mentions Commercial and does not mention Residential.
        // The default "Residential / Commercial" text gives true, while "Commercial Office" gives
        // false. The flag selects the wind-acceleration limit in the tall-building check.
        d.IsResidential = d.Occupancy.IndexOf("Commercial", StringComparison.OrdinalIgnoreCase) < 0 ||
                          d.Occupancy.IndexOf("Residential", StringComparison.OrdinalIgnoreCase) >= 0;

        d.SeorName       = NonEmpty(ctx.GetText("SeorName", ""), "[Licensed Structural Engineer on Record — SEoR]");
        d.SeorLicense    = NonEmpty(ctx.GetText("SeorLicense", ""), "____________________");
        d.FirmName       = NonEmpty(ctx.GetText("FirmName", ""), "[Structural Engineering Consultancy]");
        // When no proof consultant is set, the report names the municipal profile's proof-checking
        // authority.
        d.ProofConsultant= NonEmpty(ctx.GetText("ProofConsultant", ""), d.Municipal.ProofCheckingAuthority);

        // For the zone, soil, SFRS and exposure, the upstream input wins over the setting. The
        // setting, with its default, is used only when the input is blank.
        string zStr = NonEmpty(ctx.InputText("inSeismicZone", ""), ctx.GetText("SeismicZone", "Zone III (Z=0.16)"));
        d.Zone    = InSeismic.ParseZone(zStr);
        d.ZoneZ   = InSeismic.ZoneFactorZ(d.Zone);

        string soilStr  = NonEmpty(ctx.InputText("inSoilType", ""), ctx.GetText("SoilType", "Type II (Medium)"));
        d.Soil    = InSeismic.ParseSoil(soilStr);

        string sfrsStr  = NonEmpty(ctx.InputText("inSfrs", ""), ctx.GetText("SfrsType", "Dual System (SMRF + Ductile Shear Wall, R=5.0)"));
        d.Sfrs    = InSeismic.ParseSfrs(sfrsStr);
        // R is derived from the parsed SFRS type, not read from the text, so the "R=5.0" in the
        // default string is descriptive only.
        d.RFactor = InSeismic.ResponseReductionR(d.Sfrs);

        d.WindVbMs   = ctx.InputNumber("inWindVbMs", 0);
        // A zero or negative upstream value is treated as "not supplied" and falls back to the
        // setting. The same rule applies to k4 and to the height below.
        if (d.WindVbMs <= 0) d.WindVbMs = ctx.GetNumber("WindVbMs", 44.0);
        // k1, k2 and k3 are fixed here; only Vb and k4 come from inputs or settings.
        d.WindK1     = 1.0;
        d.WindK2     = 1.05;
        d.WindK3     = 1.0;
        d.WindK4     = ctx.InputNumber("inK4", 0);
        if (d.WindK4 <= 0) d.WindK4 = ctx.GetNumber("WindK4", 1.15);
        // Wind values are chained: Vz is computed from Vb and the four k factors, pz from Vz, and
        // pd from pz with three fixed factors. Changing Vb or k4 therefore flows through all three
        // values shown in the reports.
        d.WindVzMs   = InWind.DesignWindSpeedMs(d.WindVbMs, d.WindK1, d.WindK2, d.WindK3, d.WindK4);
        d.WindPzKpa  = InWind.WindPressureKpa(d.WindVzMs);
        d.WindPdKpa  = InWind.DesignWindPressureKpa(d.WindPzKpa, 0.9, 0.8, 0.9);

        string expStr   = NonEmpty(ctx.InputText("inExposure", ""), ctx.GetText("ExposureClass", "Moderate"));
        d.Exposure   = InConcrete.ParseExposure(expStr);
        // The concrete grade is raised to the exposure class's minimum grade when the setting is
        // lower. For example, a setting of 25 under an exposure whose minimum is 30 gives 30.
        d.FckMpa     = Math.Max(InConcrete.MinGradeForExposure(d.Exposure), ctx.GetNumber("FckMpa", 30.0));
        d.SteelGrade = NonEmpty(ctx.GetText("SteelGrade", ""), "Fe 500D");
        // Fy is chosen by substring, with 550 tested before 415. "Fe 550D" gives 550 and "Fe 415"
        // gives 415; any other text, including the default "Fe 500D", gives 500.
        d.FyMpa      = d.SteelGrade.IndexOf("550", StringComparison.OrdinalIgnoreCase) >= 0 ? 550.0 :
                       d.SteelGrade.IndexOf("415", StringComparison.OrdinalIgnoreCase) >= 0 ? 415.0 : 500.0;

        d.GeotechRef    = NonEmpty(ctx.GetText("GeotechRef", ""), "Per Project Geotechnical Investigation Report");
        // The SbcKpa setting wins over the upstream inFoundationSbcKpa input. The result is floored
        // at 50 kPa.
        d.SbcKpa        = Math.Max(50.0, ctx.GetNumber("SbcKpa", ctx.InputNumber("inFoundationSbcKpa", 200)));
        // The second argument is true only for Type III soft soil.
        d.SbcSeismicMultiplier = InFoundation.SbcSeismicMultiplier(d.Soil, d.Soil == InSoilType.TypeIII_Soft);
        d.FoundationSystem     = NonEmpty(ctx.GetText("FoundationSystem", ""), "Isolated / Combined Footings (IS 1904)");
        // The plan dimensions are floored at 3 m and default to 20 m by 15 m. They feed the period
        // formula for X and Y respectively.
        d.BaseDimXM     = Math.Max(3.0, ctx.GetNumber("BaseDimXM", 20.0));
        d.BaseDimYM     = Math.Max(3.0, ctx.GetNumber("BaseDimYM", 15.0));

        // The height comes from the upstream input first, then from the story heights summed by
        // ReadStories. It stays zero when neither is available.
        d.HeightM = ctx.InputNumber("inHeightM", 0);
        if (d.HeightM <= 0) d.HeightM = d.Model.TotalHeightM;
        d.IsTallBuilding = d.HeightM > InSeismic.TallBuildingThresholdM;

        // Bare OMRF and SMRF frames use the bare-frame period formula. Every other system, such as
        // dual or wall systems, uses the infilled/shear-wall formula, which depends on the base
        // dimension in each direction.
        InPeriodFormula formula = (d.Sfrs == InSfrsType.OMRF || d.Sfrs == InSfrsType.SMRF) ? InPeriodFormula.BareRCFrame : InPeriodFormula.InfilledOrShearWallFrame;
        d.TaX = d.HeightM > 0 ? InSeismic.EmpiricalPeriodTa(d.HeightM, d.BaseDimXM, formula) : 0.65;
        d.TaY = d.HeightM > 0 ? InSeismic.EmpiricalPeriodTa(d.HeightM, d.BaseDimYM, formula) : 0.75;
        // The static (non-response-spectrum) spectrum is used, since these values feed the
        // equivalent static base shear hand check.
        d.SaByGX = InSeismic.SpectralAccelerationSaByG(d.TaX, d.Soil, isResponseSpectrum: false);
        d.SaByGY = InSeismic.SpectralAccelerationSaByG(d.TaY, d.Soil, isResponseSpectrum: false);
        d.AhX    = InSeismic.HorizontalSeismicCoeffAh(d.Zone, d.ImportanceI, d.RFactor, d.SaByGX);
        d.AhY    = InSeismic.HorizontalSeismicCoeffAh(d.Zone, d.ImportanceI, d.RFactor, d.SaByGY);

        // The live-load mass fraction is asked for at a fixed 3.0 kPa imposed load and is not
        // derived from the model's loads.
        double llMassFrac = InSeismic.LiveLoadMassFraction(3.0, false);
        // For example, with DL = 40000 kN, LL = 10000 kN and a fraction of 0.25, W = 40000 + 2500
        // = 42500 kN. If W is zero the hand base shears stay zero and read as N/A.
        d.SeismicWeightWKn = d.Model.DeadWeightKn + llMassFrac * d.Model.LiveWeightKn;
        if (d.SeismicWeightWKn > 0) {
            // Vb = Ah × W. For example, Ah = 0.05 with W = 42500 kN gives Vb,X = 2125 kN.
            d.HandVbXKn = d.AhX * d.SeismicWeightWKn;
            d.HandVbYKn = d.AhY * d.SeismicWeightWKn;
        }

        // The quantities come from an upstream drawings/BOQ step. A zero means that step was not
        // run, and the HTML then prints a "Run in.drawings" placeholder.
        d.ConcreteM3 = ctx.InputNumber("inTotalConcreteM3", 0);
        d.SteelKg    = ctx.InputNumber("inTotalSteelKg", 0);
        d.SteelMt    = d.SteelKg / 1000.0;

        // For the built-up area the setting wins over the upstream input; the input is read only
        // when the setting is zero or negative.
        d.BuiltUpAreaSqFt = ctx.GetNumber("BuiltUpAreaSqFt", 0);
        if (d.BuiltUpAreaSqFt <= 0) d.BuiltUpAreaSqFt = ctx.InputNumber("inBuiltUpAreaSqFt", 0);

        d.SteelKgPerSqFt  = ctx.InputNumber("inSteelKgPerSqFt", 0);
        // The intensity is computed here only when none was supplied and both steel and area
        // exist. For example, 250000 kg over 50000 sq.ft gives 5.0 kg/sq.ft.
        if (d.SteelKgPerSqFt <= 0 && d.SteelKg > 0 && d.BuiltUpAreaSqFt > 1.0)
            d.SteelKgPerSqFt = d.SteelKg / d.BuiltUpAreaSqFt;

        // The matrix is built last because it reads the hand base shears, IsTallBuilding,
        // IsResidential and the SBC values set above.
        BuildComplianceMatrix(ctx, d);
        return d;
    }

    /// <summary>
    /// Appends exactly nine items in a fixed order, one per numbered block. Each block turns
    /// upstream inputs or snapshot values into a status, or adds a placeholder when its inputs are
    /// absent. The four status counts are then recomputed from the list.
    /// </summary>
    static void BuildComplianceMatrix(ControlContext ctx, ReportData d) {
        // 1. Base Shear Ratio
        if (d.HandVbXKn > 0 && d.Model.EtabsDynamicVxKn > 0) {
            // The ratio is dynamic over hand static base shear, and when both directions are
            // available the smaller ratio governs. For example, X = 1800/2000 = 0.90 and Y =
            // 2100/2000 = 1.05 give 0.90, so the check is a WARNING. The governing text shows only
            // the X hand shear.
            double ratio = d.Model.EtabsDynamicVxKn / d.HandVbXKn;
            if (d.HandVbYKn > 0 && d.Model.EtabsDynamicVyKn > 0) ratio = Math.Min(ratio, d.Model.EtabsDynamicVyKn / d.HandVbYKn);
            bool pass = ratio >= 0.99;
            d.Compliance.Add(new ComplianceItem {
                Module = "Seismic Base Shear", CheckName = "Static vs Dynamic Base Shear Scaling (Vb / VB)",
                Clause = "IS 1893:2016 Cl. 7.7.3", GoverningValue = string.Format(Inv, "VB_dyn/Vb_stat = {0:0.00} (Hand Vb={1:0} kN)", ratio, d.HandVbXKn),
                Status = pass ? "PASS" : "WARNING", Notes = pass ? "Dynamic base shear >= Static base shear Vb." : "Scale RSA load cases up by Vb/VB per IS 1893 Cl. 7.7.3."
            });
        } else {
            // X data decides the branch. If either the hand Vb,X or the dynamic X shear is zero,
            // the check is PENDING even when Y values exist.
            d.Compliance.Add(new ComplianceItem {
                Module = "Seismic Base Shear", CheckName = "Static vs Dynamic Base Shear Scaling (Vb / VB)",
                Clause = "IS 1893:2016 Cl. 7.7.3", GoverningValue = d.HandVbXKn > 0 ? string.Format(Inv, "Hand Vb,X={0:0} kN", d.HandVbXKn) : "Run ETABS analysis",
                Status = "PENDING", Notes = "Verify dynamic base shear VB >= Vb (empirical Ta) in both X & Y."
            });
        }

        // 2. Modal Participation
        if (d.Model.Modes.Count > 0) {
            // Cumulative participation passes only when the smaller of the two largest cumulative
            // sums reaches InSeismic's minimum.
            bool sumOk = Math.Min(d.Model.SumUx, d.Model.SumUy) >= InSeismic.MinModalMassParticipation;
            bool transOk = d.Model.Mode12TranslationalOk;
            // The torsion ratio is the period of the mode with the largest RZ divided by the first
            // kept period. It is 0 when either period is missing, and 0 is treated as passing.
            double torPeriodRatio = d.Model.TTorsion > 0 && d.Model.T1 > 0 ? d.Model.TTorsion / d.Model.T1 : 0;
            bool torOk = torPeriodRatio <= 0 || torPeriodRatio <= InSeismic.TallTorsionPeriodRatioMax;
            // Low mass participation always gives FAIL. A non-translational first or second mode,
            // or a high torsion ratio, gives only a WARNING. The note text reflects only the
            // translational test.
            string st = (sumOk && transOk && torOk) ? "PASS" : (!sumOk ? "FAIL" : "WARNING");
            d.Compliance.Add(new ComplianceItem {
                Module = "Modal Analysis", CheckName = "Modal Mass Participation (>=90%) & Mode 1/2 Translational",
                Clause = "IS 1893 Cl. 7.7.5.2 / IS 16700", GoverningValue = string.Format(Inv, "SumUX={0:0.0}%, SumUY={1:0.0}%, T1={2:0.00}s", d.Model.SumUx*100, d.Model.SumUy*100, d.Model.T1),
                Status = st, Notes = transOk ? "First two modes are predominantly translational." : "Mode 1 or Mode 2 has significant torsional coupling (RZ); review lateral stiffness symmetry."
            });
        } else {
            d.Compliance.Add(Pending("Modal Analysis", "Modal Mass Participation (>=90%) & Mode 1/2 Translational", "IS 1893 Cl. 7.7.5.2"));
        }

        // 3. Irregularities
        if (ctx.HasInput("inIrregFailCount") || ctx.HasInput("inHasSoftStorey")) {
            int irregCount = (int)Math.Round(ctx.InputNumber("inIrregFailCount", 0));
            // ParseBool accepts a real bool or text parseable as true/false; anything else counts
            // as no soft storey.
            bool softStorey = ParseBool(ctx.Input("inHasSoftStorey"), false);
            d.Compliance.Add(new ComplianceItem {
                Module = "Irregularities", CheckName = "Plan & Vertical Irregularities + Stilt/Soft Storey Check",
                Clause = "IS 1893:2016 Table 5 & Table 6", GoverningValue = string.Format(Inv, "{0} flags | Soft Storey: {1}", irregCount, softStorey ? "YES (2.5x mag.)" : "NO"),
                Status = (irregCount > 0 || softStorey) ? "WARNING" : "PASS", Notes = softStorey ? "Open ground / stilt storey detected: apply 2.5x force magnification or add shear walls per IS 1893 Cl. 7.10." : "Plan torsion (<=1.5) and vertical stiffness (>=0.70) within limits."
            });
        } else {
            d.Compliance.Add(Pending("Irregularities", "Plan & Vertical Irregularities + Stilt/Soft Storey", "IS 1893 Table 5 & 6"));
        }

        // 4. Storey Drift
        if (ctx.HasInput("inMaxSeismicDriftX") || ctx.HasInput("inMaxWindDriftX")) {
            // The drift check stores its maxima per direction; the larger of X and Y governs.
            double eqDrift = Math.Max(ctx.InputNumber("inMaxSeismicDriftX", 0), ctx.InputNumber("inMaxSeismicDriftY", 0));
            double wlDrift = Math.Max(ctx.InputNumber("inMaxWindDriftX", 0), ctx.InputNumber("inMaxWindDriftY", 0));
            // IS 1893: EQ limit = 0.004, Wind limit typically H/500
            bool eqOk = eqDrift <= InSeismic.MaxSeismicDriftRatio;
            // Supplying only seismic drifts leaves the wind drift at 0, which passes. A seismic
            // drift of 0 also passes, since it is below the limit.
            bool wlOk = wlDrift <= 0 || wlDrift <= 0.002; // H/500 = 0.002 standard
            // One status covers both drifts, so either exceeding its limit marks the whole item
            // FAIL.
            d.Compliance.Add(new ComplianceItem {
                Module = "Storey Drift", CheckName = "Seismic Drift (<= 0.004h) & Wind Drift (<= H/500)",
                Clause = "IS 1893 Cl. 7.11.1 / IS 16700", GoverningValue = string.Format(Inv, "EQ={0:0.0000} (lim 0.0040), Wind={1:0.0000}", eqDrift, wlDrift),
                Status = (eqOk && wlOk) ? "PASS" : "FAIL", Notes = (eqOk && wlOk) ? "Inter-storey drift limits satisfied." : "Drift exceeds code limit; stiffen lateral system."
            });
        } else {
            d.Compliance.Add(Pending("Storey Drift", "Seismic Drift (<= 0.004h) & Wind Drift (<= H/500)", "IS 1893 Cl. 7.11.1 / IS 16700"));
        }

        // 5. Tall Building IS 16700
        if (ctx.HasInput("inTallMaxTheta") || ctx.HasInput("inWindAccelMs2")) {
            // A value that was not supplied defaults to 0 and so passes its limit. For example,
            // giving only theta = 0.12 checks theta alone.
            double thetaMax = ctx.InputNumber("inTallMaxTheta", 0);
            double aPeak    = ctx.InputNumber("inWindAccelMs2", 0);
            // The acceleration limit depends on IsResidential, so the occupancy text decides which
            // comfort limit applies.
            double aLim     = d.IsResidential ? InSeismic.TallWindAccelResidentialMs2 : InSeismic.TallWindAccelCommercialMs2;
            bool pOk = thetaMax <= InSeismic.TallPDeltaStabilityMax;
            bool aOk = aPeak <= aLim;
            d.Compliance.Add(new ComplianceItem {
                Module = "Tall Building (IS 16700)", CheckName = "P-Delta Stability (theta <= 0.20) & Wind Comfort Acceleration",
                Clause = "IS 16700:2023 Cl. 5.5 / Cl. 6.2", GoverningValue = string.Format(Inv, "theta={0:0.000}, a_peak={1:0.00} m/s^2 (lim {2:0.00})", thetaMax, aPeak, aLim),
                Status = (pOk && aOk) ? "PASS" : "FAIL", Notes = (pOk && aOk) ? "P-Delta stability and human comfort acceleration satisfied." : "Review P-Delta stability index or dynamic wind damping."
            });
        } else {
            // Without tall-building inputs, buildings over the height threshold get PENDING and
            // others get N/A. N/A is counted in none of the four totals.
            d.Compliance.Add(new ComplianceItem {
                Module = "Tall Building (IS 16700)", CheckName = "P-Delta Stability (theta <= 0.20) & Wind Acceleration",
                Clause = "IS 16700:2023", GoverningValue = d.IsTallBuilding ? "Required (H > 50 m)" : "H <= 50 m (Advisory)",
                Status = d.IsTallBuilding ? "PENDING" : "N/A", Notes = d.IsTallBuilding ? "Run IS 16700 P-Delta & gust-factor wind acceleration check." : "Building height <= 50 m; IS 16700 mandatory above 50 m."
            });
        }

        // 6. IS 13920 SCWB
        if (ctx.HasInput("inScwbMinRatio") || ctx.HasInput("inScwbFail")) {
            // The status depends only on the failure count; the minimum ratio shown defaults to
            // 1.4 when only a failure count was supplied.
            int scwbFail = (int)Math.Round(ctx.InputNumber("inScwbFail", 0));
            double scwbMin = ctx.InputNumber("inScwbMinRatio", 1.4);
            d.Compliance.Add(new ComplianceItem {
                Module = "IS 13920 SCWB", CheckName = "Strong-Column / Weak-Beam (Sum Mc >= 1.4 * Sum Mb)",
                Clause = "IS 13920:2016 Cl. 7.2.1", GoverningValue = string.Format(Inv, "Min Ratio={0:0.00} ({1} fail)", scwbMin, scwbFail),
                Status = scwbFail > 0 ? "FAIL" : "PASS", Notes = scwbFail > 0 ? "Increase column sizes/reinforcement at failing joints." : "All checked beam-column joints satisfy 1.4x SCWB hierarchy."
            });
        } else {
            d.Compliance.Add(Pending("IS 13920 SCWB", "Strong-Column / Weak-Beam (Sum Mc >= 1.4 Sum Mb)", "IS 13920:2016 Cl. 7.2.1"));
        }

        // 7. IS 13920 Joint Shear
        if (ctx.HasInput("inJsFail") || ctx.HasInput("inJsMaxRatio")) {
            // Only the failure count decides the status; the maximum demand/capacity ratio is
            // shown for information and defaults to 0.
            int jFail = (int)Math.Round(ctx.InputNumber("inJsFail", 0));
            double jDC = ctx.InputNumber("inJsMaxRatio", 0);
            d.Compliance.Add(new ComplianceItem {
                Module = "IS 13920 Joint Shear", CheckName = "Beam-Column Joint Shear Strength (1.5 / 1.2 / 1.0 sqrt(fck))",
                Clause = "IS 13920:2016 Cl. 9.1", GoverningValue = string.Format(Inv, "Max D/C={0:0.00} ({1} fail)", jDC, jFail),
                Status = jFail > 0 ? "FAIL" : "PASS", Notes = jFail > 0 ? "Joint shear demand exceeds IS 13920 Cl. 9 capacity." : "Joint shear capacity satisfied."
            });
        } else {
            d.Compliance.Add(Pending("IS 13920 Joint Shear", "Beam-Column Joint Shear Strength", "IS 13920:2016 Cl. 9"));
        }

        // 8. IS 13920 Shear Wall
        if (ctx.HasInput("inBoundaryFailCount") || ctx.HasInput("inBzTotal")) {
            // The pier count and failure count are rounded from numeric inputs. The status is FAIL
            // as soon as one boundary element fails.
            int bFail = (int)Math.Round(ctx.InputNumber("inBoundaryFailCount", 0));
            int bWalls= (int)Math.Round(ctx.InputNumber("inBzTotal", 0));
            d.Compliance.Add(new ComplianceItem {
                Module = "IS 13920 Shear Walls", CheckName = "Shear Wall Boundary Elements (>0.20 fck / <0.15 fck)",
                Clause = "IS 13920:2016 Cl. 10.4", GoverningValue = string.Format(Inv, "{0} piers checked ({1} fail)", bWalls, bFail),
                Status = bFail > 0 ? "FAIL" : "PASS", Notes = "Confined boundary zones detailed where compressive stress exceeds 0.20*fck."
            });
        } else {
            d.Compliance.Add(Pending("IS 13920 Shear Walls", "Shear Wall Boundary Elements (Cl. 10.4)", "IS 13920:2016 Cl. 10.4"));
        }

        // 9. Foundation
        if (ctx.HasInput("inFoundationFailCount") || ctx.HasInput("inFoundationMaxUtil")) {
            // The status follows only the failure count. The note repeats the net SBC and its
            // seismic multiplier from the data collection step.
            int fFail = (int)Math.Round(ctx.InputNumber("inFoundationFailCount", 0));
            double bMax = ctx.InputNumber("inFoundationMaxUtil", 0);
            d.Compliance.Add(new ComplianceItem {
                Module = "Foundation / Piles", CheckName = "SBC Bearing, Punching Shear & Pile Capacity",
                Clause = "IS 456 Cl. 34 / IS 1893 T1 / IS 2911", GoverningValue = string.Format(Inv, "Bearing D/C={0:0.00} ({1} fail)", bMax, fFail),
                Status = fFail > 0 ? "FAIL" : "PASS", Notes = string.Format(Inv, "Net SBC = {0:0} kPa (Seismic x{1:0.00}).", d.SbcKpa, d.SbcSeismicMultiplier)
            });
        } else {
            d.Compliance.Add(Pending("Foundation / Piles", "SBC Bearing, Punching Shear & Pile Cap Check", "IS 456 / IS 1904 / IS 2911"));
        }

        // The counts use exact, case-sensitive status strings. Their total is nine minus any N/A
        // items.
        d.PassCount = d.Compliance.Count(x => x.Status == "PASS");
        d.FailCount = d.Compliance.Count(x => x.Status == "FAIL");
        d.WarnCount = d.Compliance.Count(x => x.Status == "WARNING");
        d.PendingCount= d.Compliance.Count(x => x.Status == "PENDING");
    }

    /// <summary>
    /// The shared placeholder used when an upstream check module has not supplied its results.
    /// </summary>
    static ComplianceItem Pending(string mod, string name, string clause) {
        return new ComplianceItem {
            Module = mod, CheckName = name, Clause = clause,
            GoverningValue = "Pending upstream check", Status = "PENDING",
            Notes = "Run corresponding India Edition check module in pack to populate live metrics."
        };
    }

    /// <summary>
    /// Returns a snapshot that is always non-null. Without a model connection it holds only the
    /// file name and the default design code, with zeros elsewhere.
    /// </summary>
    static EtabsSnapshot ReadEtabsSnapshot(ControlContext ctx) {
        var s = new EtabsSnapshot();
        s.ModelFileName = string.IsNullOrWhiteSpace(ctx.ModelPath) ? "Active ETABS Model" : Path.GetFileName(ctx.ModelPath);
        s.ConcreteDesignCode = "IS 456:2000";

        // This is the not-connected path: every later check sees zeros and empty lists.
        if (ctx.Etabs == null || ctx.Etabs.SapModel == null) return s;

        try {
            ETABSv1.cSapModel sap = ctx.Etabs.SapModel;
            // Connected is set before any reading, so it stays true even if every read below
            // fails.
            s.Connected = true;
            // The present units are captured, switched to kN-m-°C so that every table value
            // matches the Kn/M field names, and restored in the finally block even if a reader
            // throws.
            ETABSv1.eUnits prior = sap.GetPresentUnits();
            sap.SetPresentUnits(ETABSv1.eUnits.kN_m_C);
            try {
                try {
                    // A non-zero return code or a blank code keeps the IS 456 default. Exceptions
                    // from this call are swallowed so the remaining reads still run.
                    string code = ""; int rc = sap.DesignConcrete.GetCode(ref code);
                    if (rc == 0 && !string.IsNullOrWhiteSpace(code)) s.ConcreteDesignCode = code;
                } catch {}
                // All load cases are selected for display before tables are read, so the base
                // reaction table can include every case.
                SelectAllForOutput(sap);
                // ReadStories swallows its own errors, but an exception in a later reader reaches
                // the outer catch and skips the readers after it. Keep this order in mind when
                // adding readers.
                ReadStories(ctx, sap, s);
                ReadModal(ctx, s);
                ReadBaseReactions(ctx, s);
                ReadDesignCounts(ctx, s);
            } finally { sap.SetPresentUnits(prior); }
        }
        catch (Exception ex) { ctx.Log("Note: Partial ETABS snapshot: " + ex.Message); }
        return s;
    }

    /// <summary>
    /// Fetches every load case name and selects them all for table output. Any failure is ignored,
    /// and the tables are then read with whatever selection was already active.
    /// </summary>
    static void SelectAllForOutput(ETABSv1.cSapModel sap) {
        try {
            int n = 0; string[] names = null;
            if (sap.LoadCases.GetNameList(ref n, ref names, default(ETABSv1.eLoadCaseType)) == 0 && names != null && names.Length > 0)
                sap.DatabaseTables.SetLoadCasesSelectedForDisplay(ref names);
        } catch {}
    }

    /// <summary>
    /// Keeps rows with a name, a positive height and a name other than "Base". Elevations are then
    /// accumulated from the last row upward. For rows Story3 3.0, Story2 3.0 and Story1 4.0 that
    /// gives elevations 10, 6 and 4 and a total height of 10 m.
    /// </summary>
    static void ReadStories(ControlContext ctx, ETABSv1.cSapModel sap, EtabsSnapshot snap) {
        try {
            Table t = SafeGetTable(ctx, "Story Definitions");
            if (t != null && t.RowCount > 0) {
                // Both columns must be found, or no stories are read and the total height stays
                // zero.
                string cName = FindColumn(t, "Name", "Story"), cHeight = FindColumn(t, "Height", "Story Height");
                if (cName != null && cHeight != null) {
                    var raw = new List<StoryRow>();
                    for (int i = 0; i < t.RowCount; i++) {
                        string nm = (t.Get(i, cName) ?? "").Trim();
                        double h  = t.GetNumber(i, cHeight, 0);
                        if (nm.Length > 0 && !nm.Equals("Base", StringComparison.OrdinalIgnoreCase) && h > 0)
                            raw.Add(new StoryRow { Name = nm, HeightM = h });
                    }
                    double acc = 0;
                    for (int j = raw.Count - 1; j >= 0; j--) { acc += raw[j].HeightM; raw[j].ElevationM = acc; }
                    snap.Stories = raw; snap.TotalHeightM = acc;
                }
            }
        } catch {}
    }

    /// <summary>
    /// Reads each positive-period mode. T1 is the first kept period, TModalX/TModalY/TTorsion are
    /// the periods of the modes with the largest UX, UY and RZ, and the cumulative sums keep their
    /// largest values. The first two kept modes then decide the translational flag.
    /// </summary>
    static void ReadModal(ControlContext ctx, EtabsSnapshot snap) {
        var t = SafeGetTable(ctx, "Modal Participating Mass Ratios");
        if (t == null || t.RowCount == 0) return;
        string cMode = FindColumn(t, "Mode"), cPeriod = FindColumn(t, "Period"), cUx = FindColumn(t, "UX"), cUy = FindColumn(t, "UY"), cRz = FindColumn(t, "RZ"), cSumUx = FindColumn(t, "SumUX", "Sum UX"), cSumUy = FindColumn(t, "SumUY", "Sum UY");
        double maxUx = -1, maxUy = -1, maxRz = -1;
        for (int i = 0; i < t.RowCount; i++) {
            // Without a Mode column, the row position plus one is used as the mode number.
            int mode = cMode != null ? (int)Math.Round(t.GetNumber(i, cMode, 0)) : i + 1;
            double per = cPeriod != null ? t.GetNumber(i, cPeriod, 0) : 0;
            // Rows whose period is zero or negative are skipped. With no Period column every row
            // is skipped, Modes stays empty and the modal check becomes PENDING.
            if (per <= 0) continue;
            double ux = cUx != null ? t.GetNumber(i, cUx, 0) : 0, uy = cUy != null ? t.GetNumber(i, cUy, 0) : 0, rz = cRz != null ? t.GetNumber(i, cRz, 0) : 0, sumUx = cSumUx != null ? t.GetNumber(i, cSumUx, 0) : 0, sumUy = cSumUy != null ? t.GetNumber(i, cSumUy, 0) : 0;
            snap.Modes.Add(new ModeRow { Mode = mode, PeriodS = per, Ux = ux, Uy = uy, Rz = rz, SumUx = sumUx, SumUy = sumUy });
            if (snap.T1 <= 0) snap.T1 = per;
            // The maxima start at -1 so the first kept row always sets them. The strict comparison
            // keeps the earlier mode when two modes tie.
            if (ux > maxUx) { maxUx = ux; snap.TModalX = per; }
            if (uy > maxUy) { maxUy = uy; snap.TModalY = per; }
            if (rz > maxRz) { maxRz = rz; snap.TTorsion = per; }
            if (sumUx > snap.SumUx) snap.SumUx = sumUx;
            if (sumUy > snap.SumUy) snap.SumUy = sumUy;
        }
        // A mode counts as translational when its larger of UX and UY is at least its RZ. For
        // example, UX 0.62, UY 0.01 and RZ 0.05 is translational.
        if (snap.Modes.Count >= 2) {
            var m1 = snap.Modes[0]; var m2 = snap.Modes[1];
            bool m1Trans = Math.Max(m1.Ux, m1.Uy) >= m1.Rz, m2Trans = Math.Max(m2.Ux, m2.Uy) >= m2.Rz;
            snap.Mode12TranslationalOk = m1Trans && m2Trans;
        }
    }

    /// <summary>
    /// Collapses the rows of each output case, matched case-insensitively, into one row of absolute
    /// maxima. Each case is then classified by name to fill the dead and live weights and the
    /// static and dynamic base shears.
    /// </summary>
    static void ReadBaseReactions(ControlContext ctx, EtabsSnapshot snap) {
        var t = SafeGetTable(ctx, "Base Reactions");
        if (t == null || t.RowCount == 0) return;
        string cCase = FindColumn(t, "OutputCase", "Output Case", "LoadCase", "Case");
        string cFx = FindColumn(t, "FX", "Fx"), cFy = FindColumn(t, "FY", "Fy"), cFz = FindColumn(t, "FZ", "Fz");
        // Without an output-case column nothing is read, so the weights and shears stay zero.
        if (cCase == null) return;
        var agg = new Dictionary<string, BaseReactionRow>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < t.RowCount; i++) {
            string name = (t.Get(i, cCase) ?? "").Trim(); if (name.Length == 0) continue;
            // Absolute values are taken so that the sign convention of the reactions does not
            // affect the maxima.
            double fx = cFx != null ? Math.Abs(t.GetNumber(i, cFx, 0)) : 0, fy = cFy != null ? Math.Abs(t.GetNumber(i, cFy, 0)) : 0, fz = cFz != null ? Math.Abs(t.GetNumber(i, cFz, 0)) : 0;
            BaseReactionRow row;
            if (!agg.TryGetValue(name, out row)) { row = new BaseReactionRow { CaseName = name, FxKn = fx, FyKn = fy, FzKn = fz }; agg[name] = row; }
            else { if (fx > row.FxKn) row.FxKn = fx; if (fy > row.FyKn) row.FyKn = fy; if (fz > row.FzKn) row.FzKn = fz; }
        }
        // Names are tested in order: dead names first, then the exact LIVE/LL, then the spectral
        // keywords, then EQX/EX and then EQY/EY prefixes. The first match wins, so "EXDYN" counts
        // as dynamic. A dynamic case feeds X when FX ≥ FY and otherwise feeds Y, never both.
        foreach (var kv in agg.Values) {
            snap.Reactions.Add(kv); string nm = kv.CaseName.ToUpperInvariant();
            if (nm == "DEAD" || nm == "DL" || nm == "SW" || nm == "SDL" || nm == "SUPERDEAD" || nm.StartsWith("DEAD")) snap.DeadWeightKn += kv.FzKn;
            else if (nm == "LIVE" || nm == "LL") snap.LiveWeightKn += kv.FzKn;
            else if (nm.Contains("SPEC") || nm.Contains("RSA") || nm.Contains("RSX") || nm.Contains("RSY") || nm.Contains("DYN")) { if (kv.FxKn >= kv.FyKn && kv.FxKn > snap.EtabsDynamicVxKn) snap.EtabsDynamicVxKn = kv.FxKn; if (kv.FyKn > kv.FxKn && kv.FyKn > snap.EtabsDynamicVyKn) snap.EtabsDynamicVyKn = kv.FyKn; }
            else if (nm.StartsWith("EQX") || nm.StartsWith("EX")) { if (kv.FxKn > snap.EtabsStaticVxKn) snap.EtabsStaticVxKn = kv.FxKn; }
            else if (nm.StartsWith("EQY") || nm.StartsWith("EY")) { if (kv.FyKn > snap.EtabsStaticVyKn) snap.EtabsStaticVyKn = kv.FyKn; }
        }
    }

    /// <summary>
    /// Stores the row count of each IS 456 design summary table. A table that cannot be read leaves
    /// its count at zero.
    /// </summary>
    static void ReadDesignCounts(ControlContext ctx, EtabsSnapshot snap) {
        Table tC = SafeGetTable(ctx, "Concrete Column Design Summary - IS 456-2000"); if (tC != null) snap.DesignColumnRows = tC.RowCount;
        Table tB = SafeGetTable(ctx, "Concrete Beam Design Summary - IS 456-2000"); if (tB != null) snap.DesignBeamRows = tB.RowCount;
        Table tW = SafeGetTable(ctx, "Shear Wall Pier Design Summary - IS 456-2000"); if (tW != null) snap.DesignWallRows = tW.RowCount;
    }

    // ---------------------------------------------------------------------
    // RENDERING: DBR (Design Basis Report)
    // ---------------------------------------------------------------------
    static string RenderDbrHtml(ReportData d) {
        // Builds the HTML design basis report in seven numbered sections followed by the sign-off
        // block and the disclaimer. Free text is passed through HtmlEsc, and numbers are formatted
        // with the invariant culture.
        var sb = new StringBuilder();
        AppendHtmlHead(sb, "Design Basis Report (DBR) — " + d.ProjectName);
        sb.AppendLine("<h1>STRUCTURAL DESIGN BASIS REPORT (DBR) — INDIA EDITION</h1>");
        sb.AppendLine("<p class=\"sub\">Prepared in accordance with BIS Standards (IS 456:2000, IS 1893:2016, IS 13920:2016, IS 16700:2023, IS 875) &amp; " + HtmlEsc(d.Municipal.ByeLaw) + "</p>");

        sb.AppendLine("<h2>1. Project Information &amp; Municipal Bye-Law Profile</h2>");
        sb.AppendLine("<table><tr><th>Parameter</th><th>Project Specification</th></tr>");
        sb.AppendLine("<tr><td>Project Name / Number</td><td>" + HtmlEsc(d.ProjectName) + " (" + HtmlEsc(d.ProjectNumber) + ")</td></tr>");
        sb.AppendLine("<tr><td>Client / Address</td><td>" + HtmlEsc(d.ClientName) + " — " + HtmlEsc(d.ProjectAddress) + "</td></tr>");
        sb.AppendLine("<tr><td>City / Municipal Jurisdiction</td><td>" + HtmlEsc(d.CityName) + " | " + HtmlEsc(d.Municipal.Name) + " (" + HtmlEsc(d.Municipal.ByeLaw) + ")</td></tr>");
        // The proof-check height threshold comes from the municipal profile, not from the IS 16700
        // tall-building threshold.
        sb.AppendLine("<tr><td>Proof-Checking Authority</td><td>" + HtmlEsc(d.ProofConsultant) + " (Mandatory Proof Check >= " + d.Municipal.ProofCheckHeightM.ToString("0.0", Inv) + " m)</td></tr>");
        sb.AppendLine("<tr><td>Building Height / Stories</td><td>" + d.HeightM.ToString("0.00", Inv) + " m (" + d.Model.Stories.Count + " stories) | " + (d.IsTallBuilding ? "Tall Building (>50 m, IS 16700 applies)" : "Normal Building (<=50 m)") + "</td></tr>");
        sb.AppendLine("<tr><td>Occupancy &amp; Importance Factor (I)</td><td>" + HtmlEsc(d.Occupancy) + " (I = " + d.ImportanceI.ToString("0.0", Inv) + ")</td></tr>");
        sb.AppendLine("<tr><td>Municipal Notes</td><td>" + HtmlEsc(d.Municipal.Notes) + "</td></tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>2. City Seismic, Wind &amp; Environmental Hazard Criteria</h2>");
        sb.AppendLine("<table><tr><th>Hazard Parameter</th><th>Design Value</th><th>BIS Reference</th></tr>");
        // AppendFormat adds no line break, so these rows run together on one source line; the HTML
        // renders them the same way.
        sb.AppendFormat(Inv, "<tr><td>Seismic Zone &amp; Factor Z</td><td>{0} (Z = {1:0.00})</td><td>IS 1893:2016 Table 3</td></tr>", d.Zone, d.ZoneZ);
        sb.AppendFormat(Inv, "<tr><td>Soil Type &amp; SFRS</td><td>{0} | {1} (R = {2:0.0})</td><td>IS 1893:2016 Table 4 &amp; Table 9</td></tr>", d.Soil, d.Sfrs, d.RFactor);
        sb.AppendFormat(Inv, "<tr><td>Basic Wind Speed Vb &amp; k4</td><td>Vb = {0:0} m/s | k4 = {1:0.00} (Cyclonic)</td><td>IS 875 (Part 3):2015 Cl. 6.3</td></tr>", d.WindVbMs, d.WindK4);
        sb.AppendFormat(Inv, "<tr><td>Design Wind Speed Vz &amp; Pressure pd</td><td>Vz = {0:0.0} m/s | pz = {1:0.00} kPa | pd = {2:0.00} kPa</td><td>IS 875 (Part 3):2015 Cl. 7.2</td></tr>", d.WindVzMs, d.WindPzKpa, d.WindPdKpa);
        // The minimum grade for the exposure is looked up again here; it can differ from FckMpa,
        // which may have been raised above it.
        sb.AppendFormat(Inv, "<tr><td>Exposure Class</td><td>{0} (Min Concrete Grade M{1})</td><td>IS 456:2000 Table 3 &amp; Table 5</td></tr>", d.Exposure, InConcrete.MinGradeForExposure(d.Exposure));
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>3. Governing BIS Codes &amp; Standards</h2>");
        sb.AppendLine("<ul>");
        sb.AppendLine("<li><b>IS 456:2000 (Amnd. 1-5):</b> Plain and Reinforced Concrete — Code of Practice.</li>");
        sb.AppendLine("<li><b>IS 1893 (Part 1):2016:</b> Criteria for Earthquake Resistant Design of Structures (" + HtmlEsc(d.CodeProfile.StatusNote) + ").</li>");
        sb.AppendLine("<li><b>IS 13920:2016:</b> Ductile Design and Detailing of Reinforced Concrete Structures Subjected to Seismic Forces.</li>");
        sb.AppendLine("<li><b>IS 16700:2023:</b> Criteria for Structural Safety of Tall Concrete Buildings (50 m to 250 m).</li>");
        sb.AppendLine("<li><b>IS 875 (Parts 1 to 5; Part 3:2015):</b> Code of Practice for Design Loads (Dead, Imposed, Wind, Snow, Special).</li>");
        sb.AppendLine("<li><b>IS 1786:2008:</b> High Strength Deformed TMT Steel Bars and Wires for Concrete Reinforcement.</li>");
        sb.AppendLine("<li><b>IS 2502:1963 &amp; SP 34:1987:</b> Bending and Fixing of Bars (BBS) &amp; Handbook on Concrete Reinforcement and Detailing.</li>");
        sb.AppendLine("<li><b>IS 1904 / IS 2950 / IS 2911:</b> Shallow Footings, Raft Foundations, and Bored Cast-in-Situ Pile Foundations.</li>");
        sb.AppendLine("</ul>");

        sb.AppendLine("<h2>4. Materials &amp; IS 456 Table 16 Nominal Cover</h2>");
        // Placeholder 0 is used twice, for both the M grade and fck. Ec and fcr are computed from
        // the same fck.
        sb.AppendFormat(Inv, "<p><b>Concrete:</b> M{0:0} (fck = {0:0} MPa, Ec = {1:0} MPa, fcr = {2:0.00} MPa, &gamma;c = 1.50). <b>TMT Steel:</b> {3} (fy = {4:0} MPa, Es = 200,000 MPa, &gamma;s = 1.15).</p>", d.FckMpa, InConcrete.EcMpa(d.FckMpa), InConcrete.FcrMpa(d.FckMpa), HtmlEsc(d.SteelGrade), d.FyMpa);
        sb.AppendLine("<table><tr><th>Member</th><th>Slab</th><th>Beam</th><th>Column</th><th>Shear Wall</th><th>Footing</th><th>Pile Cap</th></tr><tr><th>Nominal Cover (mm)</th>");
        // Each cell is the nominal cover for one member type under the selected exposure class.
        sb.AppendFormat(Inv, "<td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr></table>",
            InConcrete.NominalCoverMm(d.Exposure, InMemberType.Slab), InConcrete.NominalCoverMm(d.Exposure, InMemberType.Beam), InConcrete.NominalCoverMm(d.Exposure, InMemberType.Column), InConcrete.NominalCoverMm(d.Exposure, InMemberType.ShearWall), InConcrete.NominalCoverMm(d.Exposure, InMemberType.Footing), InConcrete.NominalCoverMm(d.Exposure, InMemberType.PileCap));

        sb.AppendLine("<h2>5. Geotechnical &amp; SBC Summary</h2>");
        sb.AppendLine("<table><tr><th>Parameter</th><th>Value / Criteria</th></tr>");
        sb.AppendLine("<tr><td>Geotechnical Report Reference</td><td>" + HtmlEsc(d.GeotechRef) + "</td></tr>");
        sb.AppendFormat(Inv, "<tr><td>Net Safe Bearing Capacity (SBC)</td><td>{0:0} kPa (Seismic/Wind Multiplier: x{1:0.00} per IS 1893 Table 1)</td></tr>", d.SbcKpa, d.SbcSeismicMultiplier);
        sb.AppendLine("<tr><td>Proposed Foundation System</td><td>" + HtmlEsc(d.FoundationSystem) + "</td></tr>");
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>6. Loads &amp; Load Combinations (IS 456 Table 18 + IS 1893 Cl. 6.3)</h2>");
        sb.AppendLine("<p>Seismic Mass Source (IS 1893 Table 10): 100% Dead Load + 25% Live Load (for LL &le; 3.0 kPa) or 50% Live Load (for LL &gt; 3.0 kPa); 0% Roof Live Load.</p>");
        // The combination factors come from InSeismic, and each row is labelled ULS or SLS from
        // its IsUltimate flag.
        var combs = InSeismic.GetStandardCombinations(true, true);
        sb.AppendLine("<table><tr><th>Combination Name</th><th>Limit State</th><th>DL</th><th>LL</th><th>EQX</th><th>EQY</th><th>WLX</th><th>WLY</th></tr>");
        foreach (var c in combs) {
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2:0.00}</td><td>{3:0.00}</td><td>{4:0.00}</td><td>{5:0.00}</td><td>{6:0.00}</td><td>{7:0.00}</td></tr>", HtmlEsc(c.Name), c.IsUltimate ? "ULS" : "SLS", c.DL, c.LL, c.EQX, c.EQY, c.WLX, c.WLY);
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>7. Modeling Philosophy &amp; Cracked Stiffness Modifiers (IS 1893 + IS 16700)</h2>");
        sb.AppendLine("<table><tr><th>Element</th><th>Normal Building (IS 1893 Cl. 6.4.3.1)</th><th>Tall Serviceability (IS 16700)</th><th>Tall Ultimate (IS 16700)</th></tr>");
        // These stiffness modifiers are fixed in the report and are not read from the model. The
        // Markdown report's table repeats them, so the two must change together.
        sb.AppendFormat(Inv, "<tr><td>Slabs</td><td>{0:0.00} Ig</td><td>{1:0.00} Ig</td><td>{2:0.00} Ig</td></tr>", 0.25, 0.35, 0.25);
        sb.AppendFormat(Inv, "<tr><td>Beams</td><td>{0:0.00} Ig</td><td>{1:0.00} Ig</td><td>{2:0.00} Ig</td></tr>", 0.35, 0.70, 0.35);
        sb.AppendFormat(Inv, "<tr><td>Columns</td><td>{0:0.00} Ig</td><td>{1:0.00} Ig</td><td>{2:0.00} Ig</td></tr>", 0.70, 0.90, 0.70);
        sb.AppendFormat(Inv, "<tr><td>Shear Walls</td><td>{0:0.00} Ig</td><td>{1:0.00} Ig</td><td>{2:0.00} Ig</td></tr>", 0.70, 0.90, 0.70);
        sb.AppendFormat(Inv, "<tr><td>Podium / Backstay Diaphragm</td><td colspan=\"3\">Upper Bound {0:0.00} Ig / Lower Bound {1:0.00} Ig (IS 16700)</td></tr>", 0.50, 0.15);
        sb.AppendLine("</table>");

        // The sign-off block must come before the disclaimer, because the disclaimer line also
        // closes the body and html tags opened by AppendHtmlHead.
        AppendSignOffHtml(sb, d);
        // The disclaimer text appears four more times in this file and must be kept identical
        // across all five.
        sb.AppendLine("<div class=\"disc\">" + HtmlEsc("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.") + "</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a shorter Markdown version of the design basis report with project, hazard, material
    /// and SBC lines, the stiffness-modifier table and the sign-off. Values are written as they
    /// are, without escaping.
    /// </summary>
    static string RenderDbrMarkdown(ReportData d) {
        var sb = new StringBuilder();
        sb.AppendLine("# STRUCTURAL DESIGN BASIS REPORT (DBR) — INDIA EDITION");
        sb.AppendLine();
        sb.AppendLine("- **Project:** " + d.ProjectName + " (" + d.ProjectNumber + ")");
        sb.AppendLine("- **City / Municipal Bye-Law:** " + d.CityName + " — " + d.Municipal.Name + " (" + d.Municipal.ByeLaw + ")");
        sb.AppendLine("- **Proof-Checking Authority:** " + d.ProofConsultant);
        sb.AppendLine("- **Seismic Hazard:** " + d.Zone + " (Z=" + d.ZoneZ.ToString("0.00", Inv) + "), " + d.Soil + ", " + d.Sfrs + " (R=" + d.RFactor.ToString("0.0", Inv) + "), I=" + d.ImportanceI.ToString("0.0", Inv));
        sb.AppendLine("- **Wind Hazard (IS 875 Part 3:2015):** Vb=" + d.WindVbMs.ToString("0", Inv) + " m/s, k4=" + d.WindK4.ToString("0.00", Inv) + ", Vz=" + d.WindVzMs.ToString("0.0", Inv) + " m/s, pd=" + d.WindPdKpa.ToString("0.00", Inv) + " kPa");
        sb.AppendLine("- **Materials:** Concrete M" + d.FckMpa.ToString("0", Inv) + " (Ec=" + InConcrete.EcMpa(d.FckMpa).ToString("0", Inv) + " MPa), TMT " + d.SteelGrade + " (fy=" + d.FyMpa.ToString("0", Inv) + " MPa), Exposure: " + d.Exposure);
        sb.AppendLine("- **Geotechnical / SBC:** " + d.GeotechRef + " | Net SBC = " + d.SbcKpa.ToString("0", Inv) + " kPa (Seismic x" + d.SbcSeismicMultiplier.ToString("0.00", Inv) + ") | " + d.FoundationSystem);
        sb.AppendLine();
        sb.AppendLine("## Modeling Philosophy — Stiffness Modifiers (IS 1893:2016 + IS 16700:2023)");
        sb.AppendLine("| Element | Normal (IS 1893) | Tall Service (IS 16700) | Tall Ultimate (IS 16700) |");
        sb.AppendLine("|---|---:|---:|---:|");
        // These rows end with "\n" instead of AppendLine; they mirror the HTML stiffness table.
        sb.AppendFormat(Inv, "| Slabs | {0:0.00} Ig | {1:0.00} Ig | {2:0.00} Ig |\n", 0.25, 0.35, 0.25);
        sb.AppendFormat(Inv, "| Beams | {0:0.00} Ig | {1:0.00} Ig | {2:0.00} Ig |\n", 0.35, 0.70, 0.35);
        sb.AppendFormat(Inv, "| Columns | {0:0.00} Ig | {1:0.00} Ig | {2:0.00} Ig |\n", 0.70, 0.90, 0.70);
        sb.AppendFormat(Inv, "| Shear Walls | {0:0.00} Ig | {1:0.00} Ig | {2:0.00} Ig |\n", 0.70, 0.90, 0.70);
        sb.AppendLine();
        sb.AppendLine("## Sign-Off");
        sb.AppendLine("- **SEoR:** " + d.SeorName + " (License: " + d.SeorLicense + ", Firm: " + d.FirmName + ")");
        sb.AppendLine("- **Proof Consultant:** " + d.ProofConsultant);
        sb.AppendLine();
        sb.AppendLine("> DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // RENDERING: IIT/NIT Proof-Check Package
    // ---------------------------------------------------------------------
    static string RenderProofCheckHtml(ReportData d) {
        // Builds the HTML proof-check package: summary cards, hand checks against ETABS, up to
        // twelve modes, the full compliance matrix with notes, the quantity summary, the sign-off
        // and the disclaimer.
        var sb = new StringBuilder();
        AppendHtmlHead(sb, "IIT / NIT Proof-Checking Package — " + d.ProjectName);
        sb.AppendLine("<h1>IIT / NIT PROOF-CHECKING READY STRUCTURAL CALCULATION PACKAGE</h1>");
        sb.AppendLine("<p class=\"sub\">Project: " + HtmlEsc(d.ProjectName) + " (" + HtmlEsc(d.ProjectNumber) + ") | " + HtmlEsc(d.Municipal.Name) + " | Proof Authority: " + HtmlEsc(d.ProofConsultant) + " | Generated: " + HtmlEsc(d.GeneratedUtc) + "</p>");

        sb.AppendLine("<div class=\"kpi\">");
        // These cards show the same four counts that decide Run's outcome, followed by zone, soil
        // and steel intensity.
        sb.AppendFormat(Inv, "<div class=\"card\">Compliance PASS<b>{0}</b></div>", d.PassCount);
        sb.AppendFormat(Inv, "<div class=\"card\">Compliance FAIL<b>{0}</b></div>", d.FailCount);
        sb.AppendFormat(Inv, "<div class=\"card\">Warnings / Pending<b>{0} / {1}</b></div>", d.WarnCount, d.PendingCount);
        sb.AppendFormat(Inv, "<div class=\"card\">Seismic Zone / Soil<b>{0} / {1}</b></div>", d.Zone, d.Soil);
        // When no intensity is available, the card points to the upstream drawings step instead of
        // showing 0.
        sb.AppendFormat(Inv, "<div class=\"card\">Steel Intensity<b>{0}</b></div>", d.SteelKgPerSqFt > 0 ? d.SteelKgPerSqFt.ToString("0.00", Inv) + " kg/sq.ft" : "Run in.drawings");
        sb.AppendLine("</div>");

        sb.AppendLine("<h2>1. Hand Sanity Checks — Dead Weight &amp; IS 1893 Static Base Shear vs ETABS</h2>");
        sb.AppendLine("<table><tr><th>Parameter</th><th>Hand Calculation (IS 1893:2016)</th><th>ETABS Model Output</th><th>Remarks</th></tr>");
        sb.AppendFormat(Inv, "<tr><td>Building Height H / Stories</td><td>{0:0.00} m</td><td>{1} stories</td><td>Model: {2} ({3})</td></tr>", d.HeightM, d.Model.Stories.Count, HtmlEsc(d.Model.ModelFileName), HtmlEsc(d.Model.ConcreteDesignCode));
        sb.AppendFormat(Inv, "<tr><td>Dead Weight W_D &amp; Seismic Weight W</td><td>W = DL + 0.25*LL = {0:0.0} kN</td><td>DL={1:0.0} kN, LL={2:0.0} kN</td><td>IS 1893 Table 10</td></tr>", d.SeismicWeightWKn, d.Model.DeadWeightKn, d.Model.LiveWeightKn);
        sb.AppendFormat(Inv, "<tr><td>X-Dir Period Ta,X &amp; Base Shear Vb,X</td><td>Ta={0:0.000}s, Sa/g={1:0.00}, Ah={2:0.0000}, Vb={3:0.0} kN</td><td>Static={4:0.0} kN | Dyn={5:0.0} kN</td><td>Z={6:0.00}, I={7:0.0}, R={8:0.0}</td></tr>", d.TaX, d.SaByGX, d.AhX, d.HandVbXKn, d.Model.EtabsStaticVxKn, d.Model.EtabsDynamicVxKn, d.ZoneZ, d.ImportanceI, d.RFactor);
        sb.AppendFormat(Inv, "<tr><td>Y-Dir Period Ta,Y &amp; Base Shear Vb,Y</td><td>Ta={0:0.000}s, Sa/g={1:0.00}, Ah={2:0.0000}, Vb={3:0.0} kN</td><td>Static={4:0.0} kN | Dyn={5:0.0} kN</td><td>Verify VB >= Vb (Cl. 7.7.3)</td></tr>", d.TaY, d.SaByGY, d.AhY, d.HandVbYKn, d.Model.EtabsStaticVyKn, d.Model.EtabsDynamicVyKn);
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>2. Modal Analysis &amp; Mass Participation (IS 1893 Cl. 7.7.5.2 &amp; IS 16700)</h2>");
        if (d.Model.Modes.Count > 0) {
            sb.AppendLine("<table><tr><th>Mode</th><th>Period (s)</th><th>UX (%)</th><th>UY (%)</th><th>RZ (%)</th><th>SumUX (%)</th><th>SumUY (%)</th></tr>");
            // Only the first twelve kept modes are listed; the participation totals still use
            // every mode read.
            foreach (var m in d.Model.Modes.Take(12))
                sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1:0.000}</td><td>{2:0.0}</td><td>{3:0.0}</td><td>{4:0.0}</td><td>{5:0.0}</td><td>{6:0.0}</td></tr>", m.Mode, m.PeriodS, m.Ux*100, m.Uy*100, m.Rz*100, m.SumUx*100, m.SumUy*100);
            sb.AppendLine("</table>");
        } else sb.AppendLine("<p>Modal table not extracted from active ETABS session. Ensure Modal case is run and SumUX, SumUY &ge; 90% with Mode 1 &amp; Mode 2 predominantly translational.</p>");

        sb.AppendLine("<h2>3. Consolidated Proof-Check Compliance Matrix (IS 1893 / IS 16700 / IS 13920 / Foundations)</h2>");
        sb.AppendLine("<table><tr><th>Module</th><th>Verification Check</th><th>BIS Clause</th><th>Governing Value</th><th>Status</th><th>Proof-Check Notes</th></tr>");
        // Unlike the Markdown matrix and the result table, this one includes the Notes column, and
        // every cell is escaped.
        foreach (var c in d.Compliance)
            sb.AppendFormat(Inv, "<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td><b>{4}</b></td><td>{5}</td></tr>", HtmlEsc(c.Module), HtmlEsc(c.CheckName), HtmlEsc(c.Clause), HtmlEsc(c.GoverningValue), HtmlEsc(c.Status), HtmlEsc(c.Notes));
        sb.AppendLine("</table>");

        sb.AppendLine("<h2>4. Concrete &amp; TMT Steel BOQ Summary (Steel Intensity kg/sq.ft)</h2>");
        sb.AppendLine("<table><tr><th>Metric</th><th>Quantity</th><th>Benchmark / Notes</th></tr>");
        // A zero concrete or steel quantity prints a placeholder instead of 0. The N0 format
        // groups thousands using the invariant culture.
        sb.AppendFormat(Inv, "<tr><td>Total Structural Concrete</td><td>{0}</td><td>Grade M{1:0} ({2} exposure)</td></tr>", d.ConcreteM3 > 0 ? d.ConcreteM3.ToString("0.0", Inv) + " m&sup3;" : "Run in.drawings to compute", d.FckMpa, d.Exposure);
        sb.AppendFormat(Inv, "<tr><td>Total TMT Reinforcement Steel ({0})</td><td>{1}</td><td>IS 2502 BBS with exact bend deductions</td></tr>", HtmlEsc(d.SteelGrade), d.SteelKg > 0 ? string.Format(Inv, "{0:0.00} MT ({1:N0} kg)", d.SteelMt, d.SteelKg) : "Run in.drawings to compute");
        sb.AppendFormat(Inv, "<tr><td>Steel Intensity Index (kg/sq.ft)</td><td><b>{0}</b></td><td>Built-up area: {1} sq.ft (Typical Indian RC: 4.0 - 6.5 kg/sq.ft)</td></tr>", d.SteelKgPerSqFt > 0 ? d.SteelKgPerSqFt.ToString("0.00", Inv) + " kg/sq.ft" : "Pending", d.BuiltUpAreaSqFt > 0 ? d.BuiltUpAreaSqFt.ToString("N0", Inv) : "-");
        sb.AppendLine("</table>");

        AppendSignOffHtml(sb, d);
        sb.AppendLine("<div class=\"disc\">" + HtmlEsc("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.") + "</div></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds the Markdown proof-check package. Unlike the HTML version, it prints zero values as
    /// numbers rather than placeholders, and its matrix leaves out the notes.
    /// </summary>
    static string RenderProofCheckMarkdown(ReportData d) {
        var sb = new StringBuilder();
        sb.AppendLine("# IIT / NIT PROOF-CHECKING CALCULATION PACKAGE");
        sb.AppendLine();
        sb.AppendLine("- **Project:** " + d.ProjectName + " (" + d.ProjectNumber + ") | **City:** " + d.CityName);
        sb.AppendLine("- **Municipal Profile:** " + d.Municipal.Name + " (" + d.Municipal.ByeLaw + ")");
        sb.AppendLine("- **Compliance Summary:** " + d.PassCount + " PASS, " + d.FailCount + " FAIL, " + d.WarnCount + " WARNING, " + d.PendingCount + " PENDING");
        sb.AppendLine();
        sb.AppendLine("## 1. Hand Sanity Checks (IS 1893:2016)");
        sb.AppendFormat(Inv, "- Height H = {0:0.00} m ({1} stories) | Seismic Weight W = {2:0.0} kN\n", d.HeightM, d.Model.Stories.Count, d.SeismicWeightWKn);
        sb.AppendFormat(Inv, "- X-Dir: Ta={0:0.000}s, Sa/g={1:0.00}, Ah={2:0.0000}, Hand Vb,X={3:0.0} kN | ETABS Static={4:0.0} kN, Dyn={5:0.0} kN\n", d.TaX, d.SaByGX, d.AhX, d.HandVbXKn, d.Model.EtabsStaticVxKn, d.Model.EtabsDynamicVxKn);
        sb.AppendFormat(Inv, "- Y-Dir: Ta={0:0.000}s, Sa/g={1:0.00}, Ah={2:0.0000}, Hand Vb,Y={3:0.0} kN | ETABS Static={4:0.0} kN, Dyn={5:0.0} kN\n", d.TaY, d.SaByGY, d.AhY, d.HandVbYKn, d.Model.EtabsStaticVyKn, d.Model.EtabsDynamicVyKn);
        sb.AppendLine();
        sb.AppendLine("## 2. Proof-Check Compliance Matrix");
        sb.AppendLine("| Module | Check | Clause | Governing Value | Status |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var c in d.Compliance)
            sb.AppendFormat(Inv, "| {0} | {1} | {2} | {3} | **{4}** |\n", c.Module, c.CheckName, c.Clause, c.GoverningValue, c.Status);
        sb.AppendLine();
        sb.AppendLine("## 3. Steel BOQ & Intensity");
        // When no quantities were supplied, this line reads as zeros.
        sb.AppendFormat(Inv, "- Concrete: {0:0.0} m3 | Steel: {1:0.00} MT ({2:0.00} kg/sq.ft over {3:N0} sq.ft)\n", d.ConcreteM3, d.SteelMt, d.SteelKgPerSqFt, d.BuiltUpAreaSqFt);
        sb.AppendLine();
        sb.AppendLine("## 4. SEoR & IIT/NIT Proof Consultant Sign-Off");
        sb.AppendLine("- **SEoR:** " + d.SeorName + " | Reg. No.: " + d.SeorLicense + " | Firm: " + d.FirmName);
        sb.AppendLine("- **Proof Consultant:** " + d.ProofConsultant);
        sb.AppendLine();
        sb.AppendLine("> DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // HTML & UTILITIES
    // ---------------------------------------------------------------------
    static void AppendHtmlHead(StringBuilder sb, string title) {
        // Opens the HTML document and the body with the shared stylesheet. The caller must close
        // the body and html tags, which both HTML renderers do on their disclaimer line. The
        // classes defined here (sub, kpi, card, sign, signbox, disc) are the ones the renderers
        // use.
        sb.AppendLine("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\">");
        sb.AppendLine("<title>" + HtmlEsc(title) + "</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;font-size:12px;color:#1e293b;margin:24px;line-height:1.45;}");
        sb.AppendLine("h1{font-size:20px;color:#0f172a;border-bottom:3px solid #1d4ed8;padding-bottom:6px;margin-bottom:4px;}");
        sb.AppendLine(".sub{color:#475569;margin-top:0;font-size:11px;}");
        sb.AppendLine("h2{font-size:15px;color:#1e3a8a;margin-top:20px;border-bottom:1px solid #cbd5e1;padding-bottom:3px;page-break-after:avoid;}");
        sb.AppendLine("table{width:100%;border-collapse:collapse;margin:8px 0 14px 0;font-size:11px;}");
        sb.AppendLine("th,td{border:1px solid #cbd5e1;padding:5px 7px;text-align:left;}");
        sb.AppendLine("th{background:#f1f5f9;font-weight:600;color:#0f172a;}");
        sb.AppendLine(".kpi{display:flex;gap:10px;flex-wrap:wrap;margin:12px 0;}");
        sb.AppendLine(".card{background:#f8fafc;border:1px solid #cbd5e1;border-left:4px solid #1d4ed8;padding:8px 12px;min-width:140px;}");
        sb.AppendLine(".card b{display:block;font-size:15px;color:#0f172a;}");
        sb.AppendLine(".sign{display:flex;gap:20px;margin-top:22px;}");
        sb.AppendLine(".signbox{flex:1;border:1px solid #94a3b8;padding:12px;min-height:95px;}");
        sb.AppendLine(".disc{background:#fffbeb;border:1px solid #f59e0b;padding:10px;font-size:11px;margin-top:18px;}");
        sb.AppendLine("@media print{body{margin:10mm;}}");
        sb.AppendLine("</style></head><body>");
    }

    /// <summary>
    /// Writes two side-by-side signature boxes, one for the engineer of record and one for the
    /// proof consultant with the municipal bye-law. All text is escaped.
    /// </summary>
    static void AppendSignOffHtml(StringBuilder sb, ReportData d) {
        sb.AppendLine("<h2>SEoR &amp; IIT / NIT Proof Consultant Sign-Off Block</h2>");
        sb.AppendLine("<div class=\"sign\">");
        sb.AppendLine("<div class=\"signbox\"><b>Structural Engineer on Record (SEoR)</b><br/>Name: " + HtmlEsc(d.SeorName) + "<br/>Reg./License No.: " + HtmlEsc(d.SeorLicense) + "<br/>Firm: " + HtmlEsc(d.FirmName) + "<br/><br/>Signature &amp; Stamp: ________________________</div>");
        sb.AppendLine("<div class=\"signbox\"><b>Proof Checking Consultant (IIT / NIT / Peer Reviewer)</b><br/>Authority: " + HtmlEsc(d.ProofConsultant) + "<br/>Bye-Law: " + HtmlEsc(d.Municipal.ByeLaw) + "<br/><br/><br/>Signature &amp; Stamp: ________________________</div>");
        sb.AppendLine("</div>");
    }

    /// <summary>
    /// The folder is chosen in this order: the context's output folder, trimmed; then a timestamped
    /// subfolder beside the model when that directory exists; then a timestamped subfolder in the
    /// temp path. The stamp uses local time to the second.
    /// </summary>
    static string ResolveOutputFolder(ControlContext ctx) {
        if (!string.IsNullOrWhiteSpace(ctx.OutputFolder)) return ctx.OutputFolder.Trim();
        string stamp = "IN-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", Inv);
        if (!string.IsNullOrWhiteSpace(ctx.ModelPath)) {
            // Errors from an unusual model path are swallowed, and the temp folder is used
            // instead.
            try { string dir = Path.GetDirectoryName(ctx.ModelPath); if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir)) return Path.Combine(dir, stamp); } catch {}
        }
        return Path.Combine(Path.GetTempPath(), stamp);
    }

    /// <summary>
    /// Any failure, including a missing ETABS connection or a table that does not exist, gives
    /// null. Callers treat null as "table not available".
    /// </summary>
    static Table SafeGetTable(ControlContext ctx, string tableName) { try { return ctx.Etabs.GetTable(tableName); } catch { return null; } }

    /// <summary>
    /// Every candidate is tried as an exact column name before any candidate is tried as a
    /// case-insensitive substring. An exact match of a later name therefore beats a substring match
    /// of an earlier one, and a substring search returns the first matching column in table order.
    /// </summary>
    static string FindColumn(Table t, params string[] candidates) {
        foreach (var c in candidates) { if (t.Has(c)) return c; }
        foreach (var c in candidates) { var hit = t.Columns.FirstOrDefault(x => x.IndexOf(c, StringComparison.OrdinalIgnoreCase) >= 0); if (hit != null) return hit; }
        return null;
    }

    /// <summary>
    /// Returns the trimmed value, or the fallback when the value is null, empty or whitespace.
    /// </summary>
    static string NonEmpty(string v, string fallback) { return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim(); }
    /// <summary>
    /// Takes a boxed bool directly, parses other values from their text, and returns the fallback
    /// for null or unparseable input.
    /// </summary>
    static bool ParseBool(object val, bool fallback) { if (val == null) return fallback; if (val is bool) return (bool)val; bool b; return bool.TryParse(val.ToString(), out b) ? b : fallback; }

    /// <summary>
    /// Ampersands are replaced first, so the entities added afterwards are not escaped a second
    /// time. Null or empty input gives an empty string.
    /// </summary>
    static string HtmlEsc(string s) {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("&","&amp;").Replace("<","&lt;").Replace(">","&gt;").Replace("\"","&quot;");
    }
}
