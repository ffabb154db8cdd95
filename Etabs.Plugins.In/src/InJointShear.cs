/*
 * Runs a beam-column joint shear check by reading the joint design summary table that ETABS fills
 * during concrete frame design, rather than computing joint forces itself. Run reads its settings,
 * finds the table through FindJointDesignTable (optionally running analysis and design when the
 * table is missing), maps column names with FindColumn, and turns each row into a JointShearRec
 * using TryParseRatio and IsJsError. The records are then counted and sorted into a summary table,
 * a table of failing or governing joints, messages and numeric result keys. The stress limits
 * derived from fck are only reported; pass or fail rests on the ETABS ratios, the D/C limit and
 * ETABS error text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ETABSv1;
using Etabs.Sdk;
using Etabs.Plugins.In;

// =====================================================================================================================
//  Plugin      : in.jointshear — Beam-Column Joint Shear Check per BIS IS 13920:2016 Cl. 9 (India Edition)
//  Profile     : Reads the ETABS "Concrete Joint Design Summary - Indian IS 456-2000" table populated by
//                ETABS's concrete-frame design engine (O/S#35 Joint shear capacity check).
//                Reports max joint shear D/C per joint per story, PASS/FAIL against the D/C limit, and lists
//                the IS 13920:2016 Cl. 9.1.1 permissible joint shear stress limits:
//                  tau_jcp = 1.5 * sqrt(fck)   (joints confined on all four faces)
//                  tau_jcp = 1.2 * sqrt(fck)   (joints confined on three or two opposite faces)
//                  tau_jcp = 1.0 * sqrt(fck)   (all other cases)
//  Standard    : BIS IS 13920:2016 Cl. 9.1 (joint design methodology), Cl. 9.2 (confining reinforcement through joint)
//  Behaviour   : reads the ETABS table; when it is missing and RunDesignIfNeeded is set, runs analysis and
//                concrete frame design first. Does not modify any section, load, or geometry.
// =====================================================================================================================
public class InJointShear : IControl
{
    /// <summary>
    /// Every path returns a ControlResult: Failed when the table or both ratio columns are missing
    /// or when an exception is thrown, otherwise Ok with a Status of pass, warning or fail.
    /// </summary>
    public ControlResult Run(ControlContext ctx)
    {
        // Invariant culture keeps decimal points as '.' in every formatted number, whatever the
        // host locale.
        var inv = CultureInfo.InvariantCulture;
        try
        {
            // fck defaults to 30 and is raised to at least 20, so an input of 15 is reported as
            // M20; it only feeds the labels and limit values, never the pass/fail test.
            double fck = Math.Max(20.0, ctx.GetNumber("FckMpa", 30.0));
            double dcLimit = ctx.GetNumber("MaxRatioLimit", 1.0);
            // A zero or negative limit would fail every evaluated joint, so it is reset to 1.0.
            if (dcLimit <= 0.0) dcLimit = 1.0;
            bool runIfNeeded = ctx.GetBool("RunDesignIfNeeded", false);

            cSapModel sm = ctx.Etabs.SapModel;
            string tableName;

            // 1) Locate / (optionally) generate the ETABS Concrete Joint Design Summary table.
            var dt = FindJointDesignTable(ctx, out tableName);
            // Design is triggered only when the table is missing or empty and the caller opted in;
            // by default the check just fails below.
            if ((dt == null || dt.RowCount == 0) && runIfNeeded)
            {
                // Analysis runs only when the model is not locked; a locked model is taken as
                // already analysed, so only design is started.
                if (!sm.GetModelIsLocked()) { ctx.Log("Running ETABS analysis..."); ctx.Etabs.RunAnalysis(); }
                ctx.Log("Running ETABS concrete frame design...");
                sm.DesignConcrete.StartDesign();
                // The second lookup may find a different table name than the first and updates
                // tableName with it.
                dt = FindJointDesignTable(ctx, out tableName);
            }
            if (dt == null || dt.RowCount == 0)
                return ControlResult.Failed(
                    "Concrete Joint Design Summary table not found or empty. Run IS 456:2000 concrete frame design in ETABS first.");

            // Each resolver may return null; the row loop then substitutes an empty string for
            // that field.
            string cStory  = FindColumn(dt, "Story");
            string cLabel  = FindColumn(dt, "Label");
            string cUnique = FindColumn(dt, "UniqueName", "Unique Name");
            string cSect   = FindColumn(dt, "DesignSect", "Design Section", "Section");
            string cStatus = FindColumn(dt, "Status");
            string cMajR   = FindColumn(dt, "JSMajRatio", "JS Maj Ratio");
            string cMajC   = FindColumn(dt, "JSMajCombo", "JS Maj Combo");
            string cMinR   = FindColumn(dt, "JSMinRatio", "JS Min Ratio");
            string cMinC   = FindColumn(dt, "JSMinCombo", "JS Min Combo");
            string cErr    = FindColumn(dt, "ErrMsg", "Error Message");

            // The check needs at least one ratio column; with only one present, joints are judged
            // on that direction alone.
            if (cMajR == null && cMinR == null)
                return ControlResult.Failed("JSMajRatio / JSMinRatio columns not found in table: " + tableName);

            var joints = new List<JointShearRec>();

            for (int r = 0; r < dt.RowCount; r++)
            {
                string story = cStory  != null ? dt.Get(r, cStory).Trim()  : "";
                string label = cLabel  != null ? dt.Get(r, cLabel).Trim()  : "";
                string uniq  = cUnique != null ? dt.Get(r, cUnique).Trim() : "";
                string sect  = cSect   != null ? dt.Get(r, cSect).Trim()   : "";
                string stat  = cStatus != null ? dt.Get(r, cStatus).Trim() : "";
                string err   = cErr    != null ? dt.Get(r, cErr).Trim()    : "";

                double maj = 0.0;
                // HasMaj is false when the column is absent or the cell is blank, "N/A", "N/C",
                // "-" or not a number, and the ratio then stays 0.
                bool hasMaj = cMajR != null && TryParseRatio(dt.Get(r, cMajR), out maj);
                if (!hasMaj) maj = 0.0;

                double min = 0.0;
                bool hasMin = cMinR != null && TryParseRatio(dt.Get(r, cMinR), out min);
                if (!hasMin) min = 0.0;

                // A joint counts as evaluated if either direction parsed; governing is the larger
                // parsed ratio, so major 0.82 with minor "N/A" gives 0.82.
                bool evaluated = hasMaj || hasMin;
                double governing = Math.Max(hasMaj ? maj : 0.0, hasMin ? min : 0.0);

                bool etabsErr = IsJsError(stat, err);
                // The 1e-6 tolerance stops rounding noise at the limit from failing a joint: with
                // limit 1.0, 1.0000005 passes and 1.001 fails; an ETABS joint-shear error fails
                // the joint even without a ratio.
                bool fail = (evaluated && governing > dcLimit + 1e-6) || etabsErr;

                string statusText;
                // FAIL is tested first, so an unevaluated joint carrying an ETABS error reads FAIL
                // rather than N/A.
                if (fail) statusText = "FAIL";
                else if (!evaluated) statusText = "N/A";
                else statusText = "PASS";

                joints.Add(new JointShearRec
                {
                    Story = story,
                    Label = label.Length > 0 ? label : uniq,
                    UniqueName = uniq,
                    Section = sect,
                    JsMajRatio = maj,
                    HasMaj = hasMaj,
                    JsMajCombo = cMajC != null ? dt.Get(r, cMajC).Trim() : "",
                    JsMinRatio = min,
                    HasMin = hasMin,
                    JsMinCombo = cMinC != null ? dt.Get(r, cMinC).Trim() : "",
                    GoverningRatio = governing,
                    Evaluated = evaluated,
                    EtabsJsError = etabsErr,
                    Failed = fail,
                    StatusText = statusText
                });
            }

            // A joint failed only by an ETABS error with no parsed ratio is counted both in
            // failCount and in naCount, so PASS + FAIL + N/A can exceed the total.
            int total = joints.Count;
            int evaluatedCnt = joints.Count(j => j.Evaluated);
            int failCount = joints.Count(j => j.Failed);
            int passCount = joints.Count(j => j.Evaluated && !j.Failed);
            int naCount = total - evaluatedCnt;

            // Only evaluated joints contribute; with none, DefaultIfEmpty makes the maximum 0
            // instead of throwing.
            double maxGov = joints.Where(j => j.Evaluated).Select(j => j.GoverningRatio).DefaultIfEmpty(0.0).Max();

            // 2) Build summary.
            double tauC_1p5 = InDuctile.JointShearLimitMpa(fck, 4); // all four faces confined
            double tauC_1p2 = InDuctile.JointShearLimitMpa(fck, 2); // three or two opposite faces confined
            double tauC_1p0 = InDuctile.JointShearLimitMpa(fck, 0); // all other

            var rc = ControlResult.Ok(string.Format(
                inv, "IS 13920:2016 Cl. 9 Joint Shear Check (M{0:0}): {1}/{2} evaluated joints passed, {3} failed ({4} N/A). " +
                     "Max JS D/C = {5:0.000}. Limits: {6:0.00} / {7:0.00} / {8:0.00} MPa.",
                fck, passCount, evaluatedCnt, failCount, naCount, maxGov,
                tauC_1p5, tauC_1p2, tauC_1p0));
            // Any failure makes the status fail, even if nothing was evaluated; with no failures
            // and nothing evaluated the status is warning rather than pass.
            rc.Set("Status", failCount > 0 ? "fail" : evaluatedCnt == 0 ? "warning" : "pass");

            var sumTable = new ResultTable("Summary — IS 13920:2016 Cl. 9 Beam-Column Joint Shear",
                new[] { "Criterion", "IS 13920:2016 Cl. 9 Limit", "Result" });
            sumTable.AddRow("ETABS Table Read", "IS 456:2000 / IS 13920", tableName);
            sumTable.AddRow("Joints Evaluated", "-",
                string.Format(inv, "{0} total ({1} evaluated, {2} {3}, {4} {5}, {6} N/A)",
                    total, evaluatedCnt, passCount, "PASS", failCount, "FAIL", naCount));
            sumTable.AddRow("Max Joint Shear D/C", string.Format(inv, "<= {0:0.00}", dcLimit),
                string.Format(inv, "{0:0.000}", maxGov));
            sumTable.AddRow("Confined on all 4 faces (Cl. 9.1.1)",
                "1.5 * sqrt(fck) * Aj",
                string.Format(inv, "{0:0.00} MPa (for M{1:0})", tauC_1p5, fck));
            sumTable.AddRow("Confined on 2 or 3 faces (Cl. 9.1.1)",
                "1.2 * sqrt(fck) * Aj",
                string.Format(inv, "{0:0.00} MPa (for M{1:0})", tauC_1p2, fck));
            sumTable.AddRow("All other joints (Cl. 9.1.1)",
                "1.0 * sqrt(fck) * Aj",
                string.Format(inv, "{0:0.00} MPa (for M{1:0})", tauC_1p0, fck));
            sumTable.AddRow("Joint Hoop Confinement (Cl. 9.2)",
                "Continue column special confining hoops through joint",
                "50% spacing/area reduction permitted ONLY if confined on all 4 faces (s <= 150 mm)");
            rc.AddTable(sumTable);

            // 3) Non-compliant joints.
            var failedRows = joints.Where(j => j.Failed).OrderByDescending(j => j.GoverningRatio).ToList();
            // Lists up to 50 failing joints, worst first; when none fail, lists instead the 20
            // highest-ratio evaluated joints.
            var tblSrc = failedRows.Count > 0 ? failedRows.Take(50).ToList() : joints.Where(j => j.Evaluated).OrderByDescending(j => j.GoverningRatio).Take(20).ToList();

            // The title follows the same failedRows test, so it always matches the rows chosen
            // above.
            var failTable = new ResultTable(failedRows.Count > 0 ? "Non-Compliant Joints (Shear)" : "Governing Joints (All Compliant)",
                new[] { "Story", "Column", "Section", "JS Maj D/C", "JS Maj Combo", "JS Min D/C", "Gov D/C", "Status" });

            foreach (var j in tblSrc)
            {
                failTable.AddRow(
                    j.Story,
                    j.Label,
                    j.Section,
                    j.HasMaj ? j.JsMajRatio.ToString("0.000", inv) : "-",
                    j.JsMajCombo,
                    j.HasMin ? j.JsMinRatio.ToString("0.000", inv) : "-",
                    j.Evaluated ? j.GoverningRatio.ToString("0.000", inv) : "-",
                    j.StatusText);
            }
            rc.AddTable(failTable);

            rc.AddMessage("IS 13920:2016 Cl. 9.1-9.2: Effective joint width bj = min(bb + 2*x, bb + hc, bc) where beam is narrower than column; beam bars terminating in exterior joints must be anchored with 90-deg standard hook extending into confined core with Ld + 10*db - allowance.");
            rc.AddMessage("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // Numeric keys for downstream use; the maximum ratio is rounded to four decimals while
            // the message shows three.
            rc.Set("inJsTotal", total);
            rc.Set("inJsEvaluated", evaluatedCnt);
            rc.Set("inJsPass", passCount);
            rc.Set("inJsFail", failCount);
            rc.Set("inJsMaxRatio", Math.Round(maxGov, 4));
            return rc;
        }
        catch (Exception ex)
        {
            // Any exception, including ETABS API errors, is logged and returned as a failed result
            // instead of escaping to the host.
            ctx.Log("Error in in.jointshear: " + ex.Message);
            return ControlResult.Failed("Joint shear check failed: " + ex.Message);
        }
    }

    // --------------------------------------------------------------------------------------------------------------
    //  In-memory joint shear record.
    // --------------------------------------------------------------------------------------------------------------
    private sealed class JointShearRec
    {
        /// <summary>
        /// Record built once per table row; HasMaj and HasMin tell a parsed ratio from a missing
        /// one, since the ratio fields hold 0 in both cases.
        /// </summary>
        public string Story;
        public string Label;
        public string UniqueName;
        public string Section;
        public double JsMajRatio;
        public bool HasMaj;
        public string JsMajCombo;
        public double JsMinRatio;
        public bool HasMin;
        public string JsMinCombo;
        public double GoverningRatio;
        public bool Evaluated;
        public bool EtabsJsError;
        public bool Failed;
        public string StatusText;
    }

    // --------------------------------------------------------------------------------------------------------------
    //  Locate the ETABS Concrete Joint Design Summary table (Indian IS 456-2000 edition).
    // --------------------------------------------------------------------------------------------------------------
    private static Table FindJointDesignTable(ControlContext ctx, out string tableName)
    {
        // tableName is set before any lookup, so it keeps this default name when nothing is found.
        tableName = "Concrete Joint Design Summary - Indian IS 456-2000";
        try
        {
            // An empty table counts as not found, and exceptions are swallowed so the name search
            // below still runs.
            var t = ctx.Etabs.GetTable(tableName);
            if (t != null && t.RowCount > 0) return t;
        }
        catch { }

        try
        {
            var names = ctx.Etabs.GetTableNames();
            if (names != null)
            {
                // Candidates containing the summary phrase are ranked "IS 456" first, then
                // "Indian", then others; OrderByDescending is stable, so equal ranks keep the
                // order ETABS lists them in.
                foreach (var n in names.Where(n => n != null && n.IndexOf("Concrete Joint Design Summary", StringComparison.OrdinalIgnoreCase) >= 0)
                                         .OrderByDescending(n =>
                                             n.IndexOf("IS 456", StringComparison.OrdinalIgnoreCase) >= 0 ? 2 :
                                             n.IndexOf("Indian", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0)
                                         .ToList())
                {
                    try
                    {
                        var t = ctx.Etabs.GetTable(n);
                        // The first non-empty candidate wins and its name replaces the default in
                        // tableName.
                        if (t != null && t.RowCount > 0) { tableName = n; return t; }
                    }
                    catch { }
                }
            }
        }
        catch { }

        // Reached when no candidate produced rows; Run treats null as a missing table.
        return null;
    }

    private static bool TryParseRatio(string raw, out double val)
    {
        // val is set on every path, so callers get 0 whenever false is returned.
        val = 0.0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var t = raw.Trim();
        // These placeholder cells mean ETABS gave no ratio and are reported as not parsed, not as
        // zero.
        if (t.Equals("N/A", StringComparison.OrdinalIgnoreCase) || t.Equals("N/C", StringComparison.OrdinalIgnoreCase) || t.Equals("-", StringComparison.OrdinalIgnoreCase)) return false;
        // NumberStyles.Any with the invariant culture reads "0.953" as 0.953 whatever the machine
        // locale, and also accepts signs, exponents and thousands separators.
        return double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out val);
    }

    private static bool IsJsError(string status, string errMsg)
    {
        // Status and error text are joined and lower-cased so either field can carry the marker
        // and the match ignores case.
        string blob = (status + " " + errMsg).ToLowerInvariant();
        // ETABS issues O/S #35 (Joint shear capacity ratio) when joint shear force exceeds capacity.
        if (blob.Contains("o/s #35") || blob.Contains("joint shear")) return true;
        return false;
    }

    // --------------------------------------------------------------------------------------------------------------
    //  Case-insensitive column resolver with partial-match fallback (for column names like "JSMajRatio" vs "JS Maj Ratio").
    // --------------------------------------------------------------------------------------------------------------
    private static string FindColumn(Table t, params string[] candidates)
    {
        // Every candidate is tried with Has before any substring match, so an exact match on a
        // later candidate beats a partial match on an earlier one.
        foreach (var c in candidates) if (t.Has(c)) return c;
        foreach (var cand in candidates)
        {
            // Substring match ignoring case, e.g. candidate "Status" would match a column named
            // "Design Status"; the first table column that matches is returned.
            var m = t.Columns.FirstOrDefault(c => c.IndexOf(cand, StringComparison.OrdinalIgnoreCase) >= 0);
            if (m != null) return m;
        }
        // Null means no candidate matched, and Run reads that field as empty.
        return null;
    }
}
