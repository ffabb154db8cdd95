/*
 * Checks every concrete beam in the ETABS IS 456 beam design summary table against
 * ductile-detailing limits and returns a pass/fail report. Run switches the model to N-mm-C units
 * only while it finds the table and reads section sizes, then restores the previous units. While
 * finding the table it can optionally run analysis and design first, and the sections are read
 * with each material's concrete strength. Table rows are grouped per beam, sorted by station and
 * tested for width, maximum and minimum steel, end bottom-to-top ratio and span steel. The
 * outcomes feed counters, a summary table, a detail table and numeric result keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Plugins.In;
using Etabs.Sdk;

public class InBeamRebar : IControl
{
    /// <summary>
    /// Geometry in mm of one rectangular frame section. FckMpa is its material's concrete strength,
    /// or the run's default when that material's strength was not read.
    /// </summary>
    private sealed class BeamSection
    {
        public string Name;
        public double Bw, Depth, FckMpa;
    }

    /// <summary>
    /// One table row of a beam. The areas are zero when their column is missing or the text does
    /// not parse.
    /// </summary>
    private sealed class StationRec
    {
        public double Station;
        public double AsTop, AsBot;
        public bool HasError;
        public string Status;
    }

    /// <summary>
    /// All state for one beam, filled in two passes. The row loop adds stations, then the check
    /// loop sets the maxima, ratios and flags.
    /// </summary>
    private sealed class BeamCheck
    {
        public string Story, Label, UniqueName, Section;
        public BeamSection Geom;
        public double MaxAsTop, MaxAsBot, MaxRho;
        /// <summary>
        /// The Has flags record whether the matching value was computed, so the detail table prints
        /// "-" instead of a zero it never calculated.
        /// </summary>
        public bool HasRho;
        public double AsMinCode, MinPosNegSupportRatio, MinSpanRatio;
        public bool HasSupportRatio, HasSpanRatio;

        public bool EtabsError;
        public bool DimFail, RhoMaxFail, AsMinFail, Min2x12Fail, SupportRatioFail, SpanRatioFail;
        public string IssueText;

        public List<StationRec> Stations = new List<StationRec>();
    }

    public ControlResult Run(ControlContext ctx)
    {
        var ci = CultureInfo.InvariantCulture;

        try
        {
            // Inputs are clamped only from below. For example, FckMpa 15 becomes 20 and FyMpa 250
            // becomes 415, while larger values pass through unchanged.
            double fck = Math.Max(20.0, ctx.GetNumber("FckMpa", 30.0));
            double fy = Math.Max(415.0, ctx.GetNumber("FyMpa", 500.0));
            double d_ratio = ctx.GetNumber("EffectiveDepthRatio", 0.90);
            // An out-of-range ratio is replaced by the default, not clamped to the nearest bound,
            // so 0.98 becomes 0.90 rather than 0.96.
            if (d_ratio < 0.7 || d_ratio > 0.96) d_ratio = 0.90;
            bool checkDims = ctx.GetBool("CheckDimensions", true);
            bool runDesignIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);

            double minAreaMm2 = 2.0 * InRebar.AreaMm2(InDuctile.BeamMinContinuousBarDiaMm); // 226.19 mm2
            double rhoMax = InDuctile.BeamMaxRho;   // 2.5% per IS 13920 Cl 6.2.2
            double supportRatioMin = InDuctile.BeamMinPositiveToNegativeSupportRatio; // 50% per IS 13920 Cl 6.2.3
            double spanRatioMin = 0.25;    // 25% per IS 13920 Cl 6.2.4

            cSapModel sap = ctx.Etabs.SapModel;
            // The table lookup and the section and material reads below all happen while N_mm_C is
            // active, and the checks compare the values in mm and mm2.
            eUnits prevUnits = sap.GetPresentUnits();
            sap.SetPresentUnits(eUnits.N_mm_C);

            Table tab = null;
            string tableName = "";
            Dictionary<string, BeamSection> sectionMap = new Dictionary<string, BeamSection>(StringComparer.OrdinalIgnoreCase);

            try
            {
                tab = FindBeamDesignTable(ctx, out tableName);
                // The fallback runs only when the table is missing or empty and RunDesignIfNeeded
                // is set. Analysis is skipped when the model is already locked, then design runs
                // and the lookup is retried once.
                if ((tab == null || tab.RowCount == 0) && runDesignIfNeeded)
                {
                    if (!sap.GetModelIsLocked())
                    {
                        ctx.Log("Running ETABS analysis...");
                        ctx.Etabs.RunAnalysis();
                    }
                    ctx.Log("Running ETABS concrete frame design...");
                    sap.DesignConcrete.StartDesign();
                    tab = FindBeamDesignTable(ctx, out tableName);
                }

                if (tab == null || tab.RowCount == 0)
                {
                    return ControlResult.Failed("Concrete Beam Design Summary table not found or empty. Run IS 456:2000 concrete frame design in ETABS first.");
                }

                ReadBeamSections(sap, fck, sectionMap);
            }
            finally
            {
                // Runs on the Failed return above and on any exception, so the user's units are
                // restored on every path out of the block.
                sap.SetPresentUnits(prevUnits);
            }

            // Any of these may be null. The row loop then substitutes an empty string, the row
            // index or zero.
            string storyC = FindColumn(tab, "Story");
            string labelC = FindColumn(tab, "Label");
            string uniqueC = FindColumn(tab, "UniqueName", "Unique Name");
            string sectC = FindColumn(tab, "DesignSect", "Design Section", "Section");
            string stationC = FindColumn(tab, "Location", "Station");
            string asTopC = FindColumn(tab, "AsTop", "As Top", "TopArea");
            string asBotC = FindColumn(tab, "AsBot", "As Bot", "BotArea");
            string statusC = FindColumn(tab, "Status");
            string errMsgC = FindColumn(tab, "ErrMsg", "Error Message");

            // One area column is enough, and the missing face then reads as zero at every station.
            if (asTopC == null && asBotC == null)
            {
                return ControlResult.Failed("AsTop / AsBot columns not found in table: " + tableName);
            }

            Dictionary<string, BeamCheck> map = new Dictionary<string, BeamCheck>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < tab.RowCount; i++)
            {
                string story = storyC != null ? tab.Get(i, storyC).Trim() : "";
                string label = labelC != null ? tab.Get(i, labelC).Trim() : "";
                string unique = uniqueC != null ? tab.Get(i, uniqueC).Trim() : "";
                string sect = sectC != null ? tab.Get(i, sectC).Trim() : "";
                string status = statusC != null ? tab.Get(i, statusC).Trim() : "";
                string errMsg = errMsgC != null ? tab.Get(i, errMsgC).Trim() : "";

                // Rows are grouped by story plus unique name, or plus label when the unique name
                // is empty, for example "Story2|B12". A row with neither a story nor a name yields
                // "|" and is dropped.
                string key = story + "|" + (unique.Length > 0 ? unique : label);
                if (key == "|") continue;

                // When the station column is missing or the text does not parse, the row index is
                // used. Sorting then keeps such rows in table order.
                double station = stationC != null ? ParseDouble(tab.Get(i, stationC), i) : (double)i;
                double asTop = asTopC != null ? ParseDouble(tab.Get(i, asTopC), 0.0) : 0.0;
                double asBot = asBotC != null ? ParseDouble(tab.Get(i, asBotC), 0.0) : 0.0;

                bool err = HasDesignError(status, errMsg);

                BeamCheck bc;
                if (!map.TryGetValue(key, out bc))
                {
                    bc = new BeamCheck
                    {
                        Story = story,
                        Label = label.Length > 0 ? label : unique,
                        UniqueName = unique,
                        Section = sect
                    };
                    map[key] = bc;
                }
                else
                {
                    // The section comes from the first row of the beam that has one.
                    if (string.IsNullOrEmpty(bc.Section) && sect.Length > 0) bc.Section = sect;
                }

                bc.Stations.Add(new StationRec
                {
                    Station = station,
                    AsTop = asTop,
                    AsBot = asBot,
                    HasError = err,
                    Status = status
                });
            }

            List<BeamCheck> beams = map.Values.ToList();
            int total = beams.Count;
            int pass = 0, fail = 0;
            int failDim = 0, failRhoMax = 0, failAsMin = 0, failSupportRatio = 0, failSpanRatio = 0;
            double maxOverallRho = 0.0;

            foreach (var bc in beams)
            {
                BeamSection sec;
                // A beam whose section was not read as a rectangle gets no Geom. Its dimension,
                // rho and minimum-steel checks are then skipped, but the ratio checks below still
                // run.
                if (!string.IsNullOrEmpty(bc.Section) && sectionMap.TryGetValue(bc.Section, out sec))
                {
                    bc.Geom = sec;
                }

                // Sorting makes the first and last stations the beam ends used by the support and
                // span checks.
                bc.Stations = bc.Stations.OrderBy(s => s.Station).ToList();

                // Individual station overall max As
                foreach (var st in bc.Stations)
                {
                    if (st.AsTop > bc.MaxAsTop) bc.MaxAsTop = st.AsTop;
                    if (st.AsBot > bc.MaxAsBot) bc.MaxAsBot = st.AsBot;
                    if (st.HasError) bc.EtabsError = true;
                }

                // Top and bottom maxima may come from different stations. Only the larger of the
                // two enters the rho check.
                double overallMaxAs = Math.Max(bc.MaxAsTop, bc.MaxAsBot);

                if (bc.Geom != null && bc.Geom.Bw > 0 && bc.Geom.Depth > 0)
                {
                    // For example, a depth of 600 mm with a ratio of 0.90 gives d_eff = 540 mm.
                    double d_eff = bc.Geom.Depth * d_ratio;
                    double theoryRho = InDuctile.BeamMinRho(bc.Geom.FckMpa > 0 ? bc.Geom.FckMpa : fck, fy);
                    // The section's own fck is used when known, while fy is run-wide. For example,
                    // if BeamMinRho gave 0.0024 for a 230 x 540 section, the theoretical area is
                    // 298 mm2, which exceeds the two-bar area, so AsMinCode = 298.
                    bc.AsMinCode = Math.Max(theoryRho * bc.Geom.Bw * d_eff, minAreaMm2);

                    // Width & Aspect Ratio (Cl 6.1.2 & 6.1.3)
                    if (checkDims)
                    {
                        double bd_ratio = bc.Geom.Bw / bc.Geom.Depth;
                        // The limits sit slightly below 200 mm and 0.30 so exact values pass
                        // despite rounding. For example, 230 x 600 gives b/D = 0.383 and passes,
                        // while 200 x 700 gives 0.286 and fails.
                        if (bc.Geom.Bw < 199.9 || bd_ratio < 0.2999)
                        {
                            bc.DimFail = true;
                            failDim++;
                        }
                    }

                    // Max Flexural Steel Ratio (Cl 6.2.2)
                    if (overallMaxAs > 0)
                    {
                        bc.HasRho = true;
                        // For example, 2500 mm2 over 230 x 540 = 124200 mm2 gives rho = 0.0201,
                        // that is 2.01%.
                        bc.MaxRho = overallMaxAs / (bc.Geom.Bw * d_eff);
                        if (bc.MaxRho > maxOverallRho) maxOverallRho = bc.MaxRho;

                        if (bc.MaxRho > rhoMax + 0.000001)
                        {
                            bc.RhoMaxFail = true;
                            failRhoMax++;
                        }
                    }

                    // Min Flexural Steel & Min 2-12mm T&B (Cl 6.2.1)
                    foreach (var st in bc.Stations)
                    {
                        // A face with zero area at a station is not tested, so a face carrying no
                        // steel there cannot fail. The 1 mm2 allowance absorbs rounding in the
                        // table.
                        if ((st.AsTop > 0 && st.AsTop < bc.AsMinCode - 1.0) ||
                            (st.AsBot > 0 && st.AsBot < bc.AsMinCode - 1.0))
                        {
                            bc.AsMinFail = true;
                        }
                        // AsMinCode is never below minAreaMm2, so any station failing this test
                        // also sets AsMinFail. The beam is still counted once in failAsMin.
                        if ((st.AsTop > 0 && st.AsTop < minAreaMm2 - 1.0) ||
                            (st.AsBot > 0 && st.AsBot < minAreaMm2 - 1.0))
                        {
                            bc.Min2x12Fail = true;
                        }
                    }
                    if (bc.AsMinFail || bc.Min2x12Fail) failAsMin++;
                }

                // Support Pos/Neg Ratio & Span Continuous Ratio (Cl 6.2.3 & 6.2.4)
                if (bc.Stations.Count >= 2)
                {
                    var endStations = new[] { bc.Stations[0], bc.Stations[bc.Stations.Count - 1] };
                    double minSupportRatio = double.MaxValue;

                    foreach (var es in endStations)
                    {
                        // The ratio is computed only at ends with top steel. For example, AsTop
                        // 900 with AsBot 400 gives 0.44 and fails against 0.50. An end with no top
                        // steel is ignored, and if both ends lack it the check is skipped.
                        if (es.AsTop > 0.001)
                        {
                            double ratio = es.AsBot / es.AsTop;
                            if (ratio < minSupportRatio) minSupportRatio = ratio;
                            bc.HasSupportRatio = true;
                        }
                    }

                    if (bc.HasSupportRatio)
                    {
                        bc.MinPosNegSupportRatio = minSupportRatio;
                        if (minSupportRatio < supportRatioMin - 0.0001)
                        {
                            bc.SupportRatioFail = true;
                            failSupportRatio++;
                        }
                    }

                    // The reference is the larger end top area. Each station, the ends included,
                    // contributes the smaller of its top and bottom areas divided by that
                    // reference. For example, a reference of 1200 and a station with 250 top and
                    // 900 bottom gives 0.208, which fails against 0.25. An end with zero area on
                    // one face therefore gives 0.
                    double maxEndAs = Math.Max(endStations[0].AsTop, endStations[1].AsTop);
                    if (maxEndAs > 0.001)
                    {
                        double minSpanRatio = double.MaxValue;
                        foreach (var st in bc.Stations)
                        {
                            double rTop = st.AsTop / maxEndAs;
                            double rBot = st.AsBot / maxEndAs;
                            double stationMin = Math.Min(rTop, rBot);
                            if (stationMin < minSpanRatio) minSpanRatio = stationMin;
                        }

                        bc.HasSpanRatio = true;
                        bc.MinSpanRatio = minSpanRatio;
                        if (minSpanRatio < spanRatioMin - 0.0001)
                        {
                            bc.SpanRatioFail = true;
                            failSpanRatio++;
                        }
                    }
                }

                var issues = new List<string>();
                if (bc.EtabsError) issues.Add("ETABS design error");
                // The Geom test matters because DimFail can only be set when geometry exists. The
                // test keeps the format call from dereferencing null.
                if (bc.DimFail && bc.Geom != null) issues.Add(string.Format(ci, "b={0:0}mm, b/D={1:0.00} (req >=200mm, >=0.30)", bc.Geom.Bw, bc.Geom.Bw / bc.Geom.Depth));
                if (bc.RhoMaxFail) issues.Add(string.Format(ci, "rho {0:0.00}% > 2.50%", bc.MaxRho * 100.0));
                // The two-bar message replaces the As_min message because a two-bar failure always
                // implies an As_min failure.
                if (bc.Min2x12Fail) issues.Add("As < 2-12mm (226 mm2)");
                else if (bc.AsMinFail) issues.Add(string.Format(ci, "As < As_min ({0:0} mm2)", bc.AsMinCode));
                if (bc.SupportRatioFail) issues.Add(string.Format(ci, "As+/As-={0:0.00} < 0.50", bc.MinPosNegSupportRatio));
                if (bc.SpanRatioFail) issues.Add(string.Format(ci, "Span As/As_end={0:0.00} < 0.25", bc.MinSpanRatio));

                // Any single flag fails the beam, so an ETABS design error alone is enough even
                // when every local check passes.
                if (bc.EtabsError || bc.DimFail || bc.RhoMaxFail || bc.AsMinFail || bc.Min2x12Fail || bc.SupportRatioFail || bc.SpanRatioFail)
                {
                    fail++;
                    bc.IssueText = "FAIL: " + string.Join("; ", issues.ToArray());
                }
                else
                {
                    pass++;
                    bc.IssueText = "PASS";
                }
            }

            // Summary table
            double refRhoMin = InDuctile.BeamMinRho(fck, fy);
            var result = ControlResult.Ok(string.Format(ci,
                "IS 13920:2016 Cl. 6 Beam Rebar & Detailing: {0}/{1} passed, {2} failed. Max rho = {3:0.00}% (limit 2.50%), ref rho_min = {4:0.000}%.",
                pass, total, fail, maxOverallRho * 100.0, refRhoMin * 100.0));

            result.Set("Status", fail > 0 ? "fail" : "pass");

            var sumTab = new ResultTable("Summary — IS 13920:2016 Cl. 6 Ductile Beams",
                "Criterion", "IS 13920:2016 Clause / Limit", "Result");
            sumTab.AddRow("ETABS Table Read", "IS 456:2000", tableName);
            sumTab.AddRow("Beams Evaluated", "-", string.Format(ci, "{0} ({1} {2}, {3} {4})", total, pass, "PASS", fail, "FAIL"));
            sumTab.AddRow("Width & Aspect Ratio", "b >= 200 mm, b/D >= 0.30 (Cl. 6.1.2-6.1.3)", string.Format(ci, "{0} violations", failDim));
            sumTab.AddRow("Min Flexural Steel & 2-12mm T&B", string.Format(ci, "rho_min = 0.24*sqrt(fck)/fy ({0:0.000}%), >= 2-12mm (Cl. 6.2.1)", refRhoMin * 100.0), string.Format(ci, "{0} violations", failAsMin));
            sumTab.AddRow("Max Flexural Steel Ratio", "rho_max <= 2.50% (Cl. 6.2.2)", string.Format(ci, "Max {0:0.00}% ({1} violations)", maxOverallRho * 100.0, failRhoMax));
            sumTab.AddRow("Support Pos/Neg Steel Ratio", "As_bot / As_top >= 0.50 at joint face (Cl. 6.2.3)", string.Format(ci, "{0} violations", failSupportRatio));
            sumTab.AddRow("Continuous Span Steel Ratio", "As_any >= 0.25 * As_max_end (Cl. 6.2.4)", string.Format(ci, "{0} violations", failSpanRatio));
            result.AddTable(sumTab);

            // Failing beams are ranked by rho, highest first. Beams without computed rho have
            // MaxRho 0 and sort last.
            var rows = beams.Where(b => b.EtabsError || b.DimFail || b.RhoMaxFail || b.AsMinFail || b.Min2x12Fail || b.SupportRatioFail || b.SpanRatioFail)
                            .OrderByDescending(b => b.MaxRho).ToList();
            // At most 50 failing beams are listed. When none fail, the 20 highest-rho beams are
            // shown instead as the governing ones.
            List<BeamCheck> show = rows.Count > 0 ? rows.Take(50).ToList() : beams.OrderByDescending(b => b.MaxRho).Take(20).ToList();

            var detTab = new ResultTable(rows.Count > 0 ? "Non-Compliant Beams" : "Governing Beams (All Compliant)",
                "Story", "Beam", "Section", "Dims (mm)", "Max AsTop", "Max AsBot", "rho (%)", "As+/As-", "Status");
            foreach (var bc in show)
            {
                string dims = bc.Geom != null ? string.Format(ci, "{0:0}x{1:0}", bc.Geom.Bw, bc.Geom.Depth) : "-";
                detTab.AddRow(bc.Story, bc.Label, bc.Section, dims, bc.MaxAsTop.ToString("0", ci), bc.MaxAsBot.ToString("0", ci), bc.HasRho ? (bc.MaxRho * 100.0).ToString("0.00", ci) : "-", bc.HasSupportRatio ? bc.MinPosNegSupportRatio.ToString("0.00", ci) : "-", bc.IssueText);
            }
            result.AddTable(detTab);

            result.AddMessage("IS 13920:2016 Cl. 6.2.5-6.2.6: Provide at least 2-12mm continuous bars T&B; lap splices shall not be provided within 2*d from joint face and shall be enclosed by hoops at <= 150 mm c/c.");
            result.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");
            result.Set("inBeamTotal", total);
            result.Set("inBeamPass", pass);
            result.Set("inBeamFail", fail);
            // This is stored as a fraction rounded to five decimals, not as the percentage shown
            // in the text.
            result.Set("inMaxBeamRho", Math.Round(maxOverallRho, 5));

            return result;
        }
        catch (Exception ex)
        {
            // Any exception, including one from the ETABS calls, becomes a Failed result rather
            // than propagating to the host.
            ctx.Log("Error in in.beamrebar: " + ex.Message);
            return ControlResult.Failed("Beam rebar check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// First tries the exact IS 456 table name. Otherwise it tries every table name containing the
    /// summary phrase, ranking names with "IS 456" first, then those with "Indian", then the rest.
    /// The first non-empty table wins. Errors from each attempt are swallowed, and null means
    /// nothing usable was found.
    /// </summary>
    private static Table FindBeamDesignTable(ControlContext ctx, out string tableName)
    {
        string primary = "Concrete Beam Design Summary - Indian IS 456-2000";
        // When a fallback name succeeds, tableName is overwritten. When nothing succeeds, it keeps
        // the primary name, which the column-missing failure message then reports.
        tableName = primary;
        try
        {
            Table t = ctx.Etabs.GetTable(primary);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }

        try
        {
            IList<string> names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                foreach (string n in names
                    .Where(n => n != null && n.IndexOf("Concrete Beam Design Summary", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(n => n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 : (n.IndexOf("Indian", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0))
                    .ToList())
                {
                    try
                    {
                        Table t = ctx.Etabs.GetTable(n);
                        if (t != null && t.RowCount > 0) { tableName = n; return t; }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Runs in two independent passes: material name to concrete fc, then rectangular frame
    /// sections to geometry. GetRectangle returns a non-zero code for any other shape, so those
    /// sections are skipped. Each pass swallows its own exceptions, so the map can be partial or
    /// empty.
    /// </summary>
    private static void ReadBeamSections(cSapModel sap, double defaultFck, Dictionary<string, BeamSection> map)
    {
        Dictionary<string, double> matFcks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        try
        {
            int numMat = 0;
            string[] matNames = null;
            if (sap.PropMaterial.GetNameList(ref numMat, ref matNames) == 0 && matNames != null)
            {
                for (int i = 0; i < matNames.Length; i++)
                {
                    double fc = 0;
                    double strainAtFc = 0;
                    double fcsFactor = 0;
                    bool lightweight = false;
                    int ssType = 0, ssHysType = 0;
                    double strainUltimate = 0, frictionAngle = 0, dilatationalAngle = 0;
                    // Only materials the call accepts with a positive fc are recorded. A section
                    // on any other material falls back to defaultFck.
                    if (sap.PropMaterial.GetOConcrete(matNames[i], ref fc, ref lightweight, ref fcsFactor, ref ssType, ref ssHysType, ref strainAtFc, ref strainUltimate, ref frictionAngle, ref dilatationalAngle, 0) == 0 && fc > 0)
                    {
                        matFcks[matNames[i]] = fc;
                    }
                }
            }
        }
        catch { }

        try
        {
            int num = 0;
            string[] names = null;
            if (sap.PropFrame.GetNameList(ref num, ref names) == 0 && names != null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    string name = names[i];
                    string fileName = "", mat = "", notes = "", guid = "";
                    double height = 0, width = 0;
                    int color = 0;

                    if (sap.PropFrame.GetRectangle(name, ref fileName, ref mat, ref height, ref width, ref color, ref notes, ref guid) == 0)
                    {
                        if (height > 0 && width > 0)
                        {
                            double fck = defaultFck;
                            double matFck;
                            if (!string.IsNullOrEmpty(mat) && matFcks.TryGetValue(mat, out matFck))
                            {
                                fck = matFck;
                            }
                            // ETABS reports width and height separately: width becomes the beam
                            // width and height the depth. A later duplicate name would overwrite
                            // an earlier entry.
                            map[name] = new BeamSection { Name = name, Bw = width, Depth = height, FckMpa = fck };
                        }
                    }
                }
            }
        }
        catch { }
    }

    private static bool HasDesignError(string status, string errMsg)
    {
        // A non-blank message counts as an error unless it is "None" or "No Messages", ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(errMsg))
        {
            string t = errMsg.Trim();
            if (!string.Equals(t, "None", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(t, "No Messages", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            string t = status.Trim().ToLowerInvariant();
            // The status test is a case-insensitive substring match, so for example "O/S #3" or
            // "Design Failed" marks an error.
            if (t.Contains("o/s") || t.Contains("error") || t.Contains("fail") || t.Contains("overstressed"))
                return true;
        }
        return false;
    }

    private static double ParseDouble(string text, double fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        double v;
        // NumberStyles.Any with the invariant culture also accepts thousands separators and signs,
        // so "1,234.5" parses as 1234.5. Text that still does not parse returns the caller's
        // fallback.
        if (double.TryParse(text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
        return fallback;
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // An exact match on any candidate wins before any substring match, so a later exact name
        // beats an earlier candidate that only appears inside another column's name.
        foreach (string c in candidates)
        {
            if (t.Has(c)) return c;
        }
        foreach (string cand in candidates)
        {
            // The substring pass returns the first column, in table order, that contains the
            // candidate, ignoring case.
            string m = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (m != null) return m;
        }
        return null;
    }
}
