/*
 * Checks the strong-column/weak-beam rule at beam-column joints using the ratios ETABS has already
 * written to its concrete joint design summary table, rather than recomputing moments. Run reads
 * its options and locates that table, first running analysis and design when the table is missing
 * or empty and the option allows it. It then matches column headers loosely, turns each row into a
 * JointScwbRec, and combines counts and extremes into a summary table, a joint table and numeric
 * outputs. The helpers keep no state, and nothing is kept between runs. Any exception is logged
 * and returned as a failed result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Etabs.Plugins.In;
using Etabs.Sdk;
using ETABSv1;

public class InScwb : IControl
{
    /// <summary>
    /// One parsed row of the joint table. A missing plane leaves its ratio at 0 with its Has flag
    /// false, so display code checks HasMaj or HasMin rather than the ratio value.
    /// </summary>
    private sealed class JointScwbRec
    {
        public string Story, Label, UniqueName, Section;
        public double BcMajRatio; public bool HasMaj;  public string BcMajCombo;
        public double BcMinRatio; public bool HasMin;  public string BcMinCombo;
        public double GoverningRatio;       // max(BCMaj, BCMin)
        public double ImpliedMcOverMb;      // requiredFactor / GoverningRatio
        public bool Evaluated;              // analysed in at least one plane (not N/A)
        public bool EtabsBcError;           // ETABS designer flagged B/C < threshold (O/S #45)
        public bool Failed;
        public string StatusText;
    }

    public ControlResult Run(ControlContext ctx)
    {
        var ic = CultureInfo.InvariantCulture;
        try
        {
            // ---------------- Inputs ------------------------------------------
            double requiredFactor = ctx.GetNumber("RequiredFactor", InDuctile.ScwbMinRatio);
            // Zero or negative input reverts to the default factor, which keeps every implied Sum
            // Mc/Sum Mb figure computed later positive.
            if (requiredFactor <= 0.0) requiredFactor = InDuctile.ScwbMinRatio;

            double maxRatio = ctx.GetNumber("MaxDcRatio", 1.0);
            // A zero or negative limit likewise reverts to 1.0. A joint fails when its governing
            // ratio exceeds this limit.
            if (maxRatio <= 0.0) maxRatio = 1.0;

            bool runDesignIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);

            // ---------------- Locate Joint Design table -----------------------
            cSapModel sap = ctx.Etabs.SapModel;
            string tableName;
            Table tbl = FindJointDesignTable(ctx, out tableName);

            // Design is attempted only when the caller opted in and no table with rows was found.
            // Analysis is run first only if the model is not locked, and the table lookup is
            // repeated after design.
            if ((tbl == null || tbl.RowCount == 0) && runDesignIfNeeded)
            {
                if (!sap.GetModelIsLocked())
                {
                    ctx.Log("Running ETABS analysis...");
                    ctx.Etabs.RunAnalysis();
                }
                ctx.Log("Running ETABS concrete frame design...");
                sap.DesignConcrete.StartDesign();
                tbl = FindJointDesignTable(ctx, out tableName);
            }

            // Reached without any design run when the option is off, and also when design still
            // produced no rows.
            if (tbl == null || tbl.RowCount == 0)
            {
                return ControlResult.Failed(
                    "Concrete Joint Design Summary table not found or empty. " +
                    "Run IS 456:2000 concrete frame design (with IS 13920 ductile framing) in ETABS first.");
            }

            // ---------------- Resolve columns --------------------------------
            string cStory    = FindColumn(tbl, "Story");
            // Each header lookup tries exact names first, then partial matches, and returns null
            // when nothing fits. A missing text column later reads as an empty string, and a
            // missing ratio column leaves that plane unevaluated.
            string cLabel    = FindColumn(tbl, "Label");
            string cUnique   = FindColumn(tbl, "UniqueName", "Unique Name");
            string cDesSect  = FindColumn(tbl, "DesignSect", "Design Section", "Section");
            string cStatus   = FindColumn(tbl, "Status");
            string cMajRatio = FindColumn(tbl, "BCMajRatio", "BC Maj Ratio");
            string cMajCombo = FindColumn(tbl, "BCMajCombo", "BC Maj Combo");
            string cMinRatio = FindColumn(tbl, "BCMinRatio", "BC Min Ratio");
            string cMinCombo = FindColumn(tbl, "BCMinCombo", "BC Min Combo");
            string cErrMsg   = FindColumn(tbl, "ErrMsg", "Error Message");

            // At least one plane's ratio column is required. If only one is present, the other
            // plane is treated as not evaluated on every row.
            if (cMajRatio == null && cMinRatio == null)
            {
                return ControlResult.Failed(
                    "BCMajRatio / BCMinRatio columns not found in table: " + tableName);
            }

            var recs = new List<JointScwbRec>();
            for (int i = 0; i < tbl.RowCount; i++)
            {
                string story  = cStory    != null ? tbl.Get(i, cStory).Trim()    : "";
                string label  = cLabel    != null ? tbl.Get(i, cLabel).Trim()    : "";
                string uname  = cUnique   != null ? tbl.Get(i, cUnique).Trim()   : "";
                string sect   = cDesSect  != null ? tbl.Get(i, cDesSect).Trim()  : "";
                string status = cStatus   != null ? tbl.Get(i, cStatus).Trim()   : "";
                string errMsg = cErrMsg   != null ? tbl.Get(i, cErrMsg).Trim()   : "";

                // A blank, "N/A", "N/C", "-" or unparsable cell leaves that plane unevaluated with
                // its ratio at 0.
                double majRatio = 0; bool hasMaj = cMajRatio != null && TryParseRatio(tbl.Get(i, cMajRatio), out majRatio);
                if (!hasMaj) majRatio = 0;
                double minRatio = 0; bool hasMin = cMinRatio != null && TryParseRatio(tbl.Get(i, cMinRatio), out minRatio);
                if (!hasMin) minRatio = 0;

                bool isEvaluated = hasMaj || hasMin;
                // The governing ratio is the larger of the evaluated planes; for example, Maj 0.82
                // and Min 0.91 give 0.91.
                double gov = Math.Max(hasMaj ? majRatio : 0, hasMin ? minRatio : 0);
                // The implied Sum Mc/Sum Mb is the required factor divided by the governing ratio,
                // so a factor of 1.4 and a ratio of 0.7 give 2.00. A ratio at or below 1e-6 gives
                // 0, which later shows as "-" and is left out of the minimum.
                double mcOverMb = (isEvaluated && gov > 1e-6) ? (requiredFactor / gov) : 0.0;

                bool etabsError = IsBcError(status, errMsg);
                // A joint fails when its governing ratio exceeds the limit by more than 1e-6, so
                // 1.0001 fails against 1.0 but 1.0000005 does not. It also fails when ETABS
                // flagged a beam/column error, even if no ratio was parsed.
                bool isFailed = (isEvaluated && gov > maxRatio + 1e-6) || etabsError;

                string statusText;
                // The failure test comes first, so a row that ETABS flagged but that has no parsed
                // ratio shows FAIL, not N/A.
                if (isFailed) statusText = "FAIL" + string.Format(ic, " (Sum Mc/Sum Mb < {0:0.00})", requiredFactor);
                else if (!isEvaluated) statusText = "N/A";
                else statusText = "PASS";

                // Label falls back to the unique name when the label cell is empty, so the joint
                // table shows an identifier whenever either one exists.
                recs.Add(new JointScwbRec
                {
                    Story = story, Label = label.Length > 0 ? label : uname, UniqueName = uname, Section = sect,
                    BcMajRatio = majRatio, HasMaj = hasMaj, BcMajCombo = cMajCombo != null ? tbl.Get(i, cMajCombo).Trim() : "",
                    BcMinRatio = minRatio, HasMin = hasMin, BcMinCombo = cMinCombo != null ? tbl.Get(i, cMinCombo).Trim() : "",
                    GoverningRatio = gov, ImpliedMcOverMb = mcOverMb,
                    Evaluated = isEvaluated, EtabsBcError = etabsError, Failed = isFailed,
                    StatusText = statusText
                });
            }

            int total     = recs.Count;
            int evaluated = recs.Count(r => r.Evaluated);
            int failed    = recs.Count(r => r.Failed);
            // The failed count also includes flagged rows that had no parsed ratio, so failed rows
            // are not a subset of evaluated rows, and notApp counts such rows as well.
            int passed    = recs.Count(r => r.Evaluated && !r.Failed);
            int notApp    = total - evaluated;
            // DefaultIfEmpty(0) stops Max and Min from throwing when no joint was evaluated. The
            // minimum skips zero implied ratios, so a result of 0 means none were available, and
            // the summary then shows N/A.
            double maxGov = recs.Where(r => r.Evaluated).Select(r => r.GoverningRatio).DefaultIfEmpty(0).Max();
            double minMcMb = recs.Where(r => r.Evaluated && r.ImpliedMcOverMb > 0).Select(r => r.ImpliedMcOverMb).DefaultIfEmpty(0).Min();
            string sumResult = string.Format(ic, "IS 13920:2016 Cl. 7.2.1 SCWB Check (Sum Mc >= {0:0.0}*Sum Mb): {1}/{2} evaluated joints passed, {3} failed ({4} N/A). Max B/C D/C = {5:0.000}.",
                requiredFactor, passed, evaluated, failed, notApp, maxGov);

            ControlResult res = ControlResult.Ok(sumResult);
            // Status is fail if any joint failed, warning when no joint was evaluated and none
            // failed, and pass otherwise.
            res.Set("Status", failed > 0 ? "fail" : evaluated == 0 ? "warning" : "pass");

            var sumTable = new ResultTable(
                "Summary — IS 13920:2016 Cl. 7.2.1 Strong-Column / Weak-Beam", "Criterion", "IS 13920:2016 Requirement", "Result");
            sumTable.AddRow(new object[] { "ETABS Table Read", "IS 456:2000 / IS 13920", tableName });
            sumTable.AddRow(new object[] { "SCWB Moment Hierarchy",
                string.Format(ic, "Sum(Mc) >= {0:0.00} * Sum(Mb) (Cl. 7.2.1)", requiredFactor),
                minMcMb > 0 ? string.Format(ic, "Min Sum(Mc)/Sum(Mb) = {0:0.00}", minMcMb) : "N/A" });
            sumTable.AddRow(new object[] { "Joints Evaluated",
                "-",
                string.Format(ic, "{0} total ({1} evaluated, {2} {3}, {4} {5}, {6} N/A)", total, evaluated, passed, "PASS", failed, "FAIL", notApp) });
            sumTable.AddRow(new object[] { "Max B/C D/C Ratio",
                string.Format(ic, "<= {0:0.00}", maxRatio), string.Format(ic, "{0:0.000}", maxGov) });
            res.AddTable(sumTable);

            var offenders = recs.Where(r => r.Failed).OrderByDescending(r => r.GoverningRatio).ToList();
            // When any joint fails, up to 50 failures are listed, worst first. Otherwise the 20
            // evaluated joints with the highest ratios are shown as the governing compliant
            // joints.
            var governing = (offenders.Count > 0) ? offenders.Take(50).ToList() :
                            recs.Where(r => r.Evaluated).OrderByDescending(r => r.GoverningRatio).Take(20).ToList();
            var tbl2 = new ResultTable(
                offenders.Count > 0 ? "Non-Compliant Joints (SCWB)" : "Governing Joints (All Compliant)",
                "Story", "Column", "Section", "BC Maj D/C", "BC Min D/C", "Gov D/C", "Sum(Mc)/Sum(Mb)", "Status");
            foreach (var r in governing)
            {
                tbl2.AddRow(new object[] {
                    r.Story, r.Label, r.Section,
                    r.HasMaj ? r.BcMajRatio.ToString("0.000", ic) : "-",
                    r.HasMin ? r.BcMinRatio.ToString("0.000", ic) : "-",
                    r.Evaluated ? r.GoverningRatio.ToString("0.000", ic) : "-",
                    r.ImpliedMcOverMb > 0 ? r.ImpliedMcOverMb.ToString("0.00", ic) : "-",
                    r.StatusText
                });
            }
            res.AddTable(tbl2);

            res.AddMessage("IS 13920:2016 Cl. 7.2.1: At every beam-column joint (except top storey / roof), Sum(Mc) >= 1.4 * Sum(Mb) shall be satisfied in both principal planes. Where not satisfied, increase column dimensions/rebar or verify shear walls carry >= 75% of base shear.");
            res.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Numeric outputs for later use. The minimum and maximum are rounded to four decimals,
            // and both are 0 when nothing was evaluated.
            res.Set("inScwbTotal", total);
            res.Set("inScwbEvaluated", evaluated);
            res.Set("inScwbPass", passed);
            res.Set("inScwbFail", failed);
            res.Set("inScwbMinRatio", Math.Round(minMcMb, 4));
            res.Set("inScwbMaxRatio", Math.Round(maxGov, 4));
            return res;
        }
        catch (Exception ex)
        {
            // Any exception from reading tables or running design ends up here, so Run reports the
            // failure through its result instead of throwing.
            ctx.Log("Error in in.scwb: " + ex.Message);
            return ControlResult.Failed("SCWB check failed: " + ex.Message);
        }
    }

    private static Table FindJointDesignTable(ControlContext ctx, out string tableName)
    {
        // The exact Indian-code table name is tried first. It is also the name reported if every
        // lookup fails.
        tableName = "Concrete Joint Design Summary - Indian IS 456-2000";
        try
        {
            Table t = ctx.Etabs.GetTable(tableName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }

        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                // Candidates containing the summary phrase are ranked with IS 456 names first,
                // then Indian names, then the rest. The sort is stable, so ties keep the order
                // GetTableNames returned, and the first table with rows wins.
                foreach (var cand in names.Where(n => n != null &&
                    n.IndexOf("Concrete Joint Design Summary", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderByDescending(n => n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                        : n.IndexOf("Indian", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0).ToList())
                {
                    // A candidate that throws while being read is skipped and the next one tried.
                    // An error from listing the names ends the search, and the method returns
                    // null.
                    try
                    {
                        Table t = ctx.Etabs.GetTable(cand);
                        if (t != null && t.RowCount > 0) { tableName = cand; return t; }
                    }
                    catch { }
                }
            }
        }
        catch { }
        return null;
    }

    private static bool TryParseRatio(string raw, out double val)
    {
        val = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        string t = raw.Trim();
        if (t.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("N/C", StringComparison.OrdinalIgnoreCase) ||
            t.Equals("-",   StringComparison.OrdinalIgnoreCase))
            return false;
        // Accepts any number style in invariant culture, such as "0.850" or " 1.2 ". The N/A, N/C
        // and "-" markers are rejected before parsing, so they count as unevaluated rather than as
        // parse errors.
        return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
    }

    private static bool IsBcError(string status, string errMsg)
    {
        // Status and error text are joined and lower-cased, so a marker matches in either field
        // and in any case. A match on any one of the three substrings flags the joint.
        string combined = (status + " " + errMsg).ToLowerInvariant();
        // ETABS IS 456:2000 design flags a Beam/Column capacity violation with designer note.
        if (combined.Contains("o/s #45") ||
            combined.Contains("b/c")     ||
            combined.Contains("beam/column capacity")) return true;
        return false;
    }

    private static string FindColumn(Table t, params string[] candidates)
    {
        // Every candidate is tried as an exact name before any partial match, so an exact header
        // for a later candidate beats a substring hit for an earlier one. Partial matching ignores
        // case and returns the first column that contains the text.
        foreach (var c in candidates) if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            string hit = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (hit != null) return hit;
        }
        return null;
    }
}
