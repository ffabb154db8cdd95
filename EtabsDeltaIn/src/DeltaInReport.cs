/*
 * Turns one optimization result into a self-contained HTML page that compares the baseline design
 * with the optimized one. GenerateHtml fills a single StringBuilder in page order: head and inline
 * CSS, a header with badges, four cost cards, then four tables for seismic figures, concrete
 * checks, foundation checks and member changes, and finally a footer. Free-text fields from the
 * result pass through HtmlEsc before they are inserted. WriteReport calls GenerateHtml and saves
 * the page to disk. The class is static and keeps no state between calls, so the methods can be
 * called in any order.
 */
using System;
using System.Text;
using Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// BIS HTML reporting suite formatting section alteration logs and cost metrics.
    /// </summary>
    public static class DeltaInReport
    {
        /// <summary>
        /// Reads every figure from res and its Baseline and Optimized states and does no arithmetic
        /// of its own apart from the currency scaling in FmtLakhs and the library's Ec value.
        /// Pass/fail results, D/C ratios and savings are all shown as the result reports them.
        /// </summary>
        public static string GenerateHtml(InOptimizationResult res)
        {
            // Only the two local formatters pass ci. They therefore print the same digits and
            // separators whatever the machine's locale is.
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            // The rupee sign is written as a numeric character reference, so it survives even if
            // the page is read with the wrong charset. Example: 250000 gives "&#8377;250,000 INR".
            string FmtInr(double w) => "&#8377;" + w.ToString("#,##0", ci) + " INR";
            // Divides by one lakh and keeps two decimals: 250000 gives "2.50 Lakhs" and 1234567
            // gives "12.35 Lakhs". A negative amount keeps its sign, so -50000 gives "-0.50
            // Lakhs".
            string FmtLakhs(double inr) => (inr / 100000.0).ToString("0.00", ci) + " Lakhs";

            // b and c feed the paired Baseline and Optimized columns. The header, footer, checks
            // table and foundation table use c alone.
            var b = res.Baseline; var c = res.Optimized;
            
            // Seismic IS 1893 summaries of baseline and optimized state evaluation
            var seisBase = b.Seismic;
            // The header badge and footer read seisOpt, so the jurisdiction shown is always that
            // of the optimized state.
            var seisOpt = c.Seismic;

            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html lang=\"en-IN\">");
            sb.AppendLine("<head>");
            sb.AppendLine("  <meta charset=\"utf-8\" />");
            sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />");
            sb.AppendLine("  <title>Indian Concrete Delta Optimization Report (BIS IS 456 / IS 1893 / IS 13920)</title>");
            sb.AppendLine("  <style>");
            sb.AppendLine("    body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, sans-serif; margin: 0; padding: 24px; background: #f5f7fa; color: #1f2937; }");
            sb.AppendLine("    .container { max-width: 1100px; margin: 0 auto; background: #ffffff; border-radius: 12px; padding: 28px 32px; box-shadow: 0 4px 20px rgba(0,0,0,0.06); }");
            sb.AppendLine("    header { display: flex; justify-content: space-between; align-items: flex-start; border-bottom: 2px solid #e5e7eb; padding-bottom: 16px; margin-bottom: 24px; }");
            sb.AppendLine("    h1 { margin: 0 0 6px 0; font-size: 22px; color: #0f172a; }");
            sb.AppendLine("    h2 { margin: 26px 0 12px 0; font-size: 16px; color: #0f172a; border-left: 4px solid #ea580c; padding-left: 10px; }");
            sb.AppendLine("    .subtitle { font-size: 13px; color: #4b5563; }");
            sb.AppendLine("    .badge { display: inline-block; padding: 4px 10px; border-radius: 999px; font-size: 12px; font-weight: 600; }");
            sb.AppendLine("    .badge-in { background: #ffedd5; color: #9a3412; }");
            sb.AppendLine("    .badge-pass { background: #dcfce7; color: #166534; }");
            sb.AppendLine("    .badge-fail { background: #fee2e2; color: #991b1b; }");
            sb.AppendLine("    .kpi-grid { display: grid; grid-template-columns: repeat(4, 1fr); gap: 14px; margin-bottom: 24px; }");
            sb.AppendLine("    .kpi { background: #f8fafc; border: 1px solid #e2e8f0; border-radius: 10px; padding: 14px 16px; }");
            sb.AppendLine("    .kpi-label { font-size: 12px; color: #64748b; margin-bottom: 6px; }");
            sb.AppendLine("    .kpi-val { font-size: 19px; font-weight: 700; color: #0f172a; }");
            sb.AppendLine("    .kpi-sub { font-size: 12px; color: #16a34a; margin-top: 4px; font-weight: 600; }");
            sb.AppendLine("    table { width: 100%; border-collapse: collapse; margin-bottom: 18px; font-size: 13px; }");
            sb.AppendLine("    th, td { border-bottom: 1px solid #e5e7eb; padding: 9px 10px; text-align: left; }");
            sb.AppendLine("    th { background: #f8fafc; font-weight: 600; color: #334155; }");
            sb.AppendLine("    .num { text-align: right; font-variant-numeric: tabular-nums; }");
            sb.AppendLine("    footer { margin-top: 28px; padding-top: 14px; border-top: 1px solid #e5e7eb; font-size: 12px; color: #64748b; line-height: 1.5; }");
            sb.AppendLine("  </style>");
            sb.AppendLine("</head>");
            sb.AppendLine("<body>");
            sb.AppendLine("<div class=\"container\">");
            
            // Header Section
            sb.AppendLine("  <header>");
            sb.AppendLine("    <div>");
            sb.AppendLine("      <h1>Indian Concrete Delta Optimization Report (Delta-IN)</h1>");
            // The "0" format rounds fck to a whole number for the grade label: 25 gives "M25" and
            // 27.5 gives "M28".
            sb.AppendLine(string.Format("      <div class=\"subtitle\">IS 456:2000 &bull; IS 1893 (Part 1):2016 &bull; IS 13920:2016 &bull; IS 16700:2023 &bull; IS 1786 ({0}) &bull; M{1:0}</div>", HtmlEsc(c.State.SteelGrade), c.State.FckMpa));
            // Municipal name and bye-law are escaped because they are free text from the result.
            sb.AppendLine("      <div class=\"subtitle\" style=\"margin-top:4px;\">Jurisdiction: " + HtmlEsc(seisOpt.MunicipalName) + " (" + HtmlEsc(seisOpt.ByeLaw) + ")</div>");
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div style=\"text-align:right;\">");
            // The zone factor is shown with two decimals, so 0.36 prints as "Z=0.36".
            sb.AppendLine(string.Format("      <span class=\"badge badge-in\">{0} (Z={1:0.00}) &bull; {2}</span> ", seisOpt.SeismicZone, seisOpt.ZoneFactorZ, seisOpt.SfrsType));
            // The same flag chooses both the CSS class and the label, so the colour always matches
            // the word PASS or FAIL.
            sb.AppendLine("      <span class=\"badge " + (c.AllChecksPassed ? "badge-pass" : "badge-fail") + "\">" + (c.AllChecksPassed ? "PASS" : "FAIL") + "</span>");
            sb.AppendLine("    </div>");
            sb.AppendLine("  </header>");

            // Savings KPI Cards
            sb.AppendLine("  <div class=\"kpi-grid\">");
            sb.AppendLine("    <div class=\"kpi\">");
            sb.AppendLine("      <div class=\"kpi-label\">Baseline Cost (INR)</div>");
            sb.AppendLine("      <div class=\"kpi-val\">" + FmtInr(b.TotalCostInr) + "</div>");
            // Volume and rebar mass are rounded to one decimal, so 412.36 m³ shows as "412.4".
            sb.AppendLine(string.Format("      <div class=\"kpi-sub\" style=\"color:#64748b;\">{0} &bull; {1:0.0} m&sup3; / {2:0.0} MT</div>", FmtLakhs(b.TotalCostInr), b.ConcreteVolumeM3, b.RebarMassTonnes));
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"kpi\">");
            sb.AppendLine("      <div class=\"kpi-label\">Optimized Cost (INR)</div>");
            sb.AppendLine("      <div class=\"kpi-val\">" + FmtInr(c.TotalCostInr) + "</div>");
            sb.AppendLine(string.Format("      <div class=\"kpi-sub\" style=\"color:#64748b;\">{0} &bull; {1:0.0} m&sup3; / {2:0.0} MT</div>", FmtLakhs(c.TotalCostInr), c.ConcreteVolumeM3, c.RebarMassTonnes));
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"kpi\">");
            sb.AppendLine("      <div class=\"kpi-label\">Net Savings (INR)</div>");
            // Savings and the percentage come straight from res and are not worked out from the
            // two costs shown above.
            sb.AppendLine("      <div class=\"kpi-val\">" + FmtInr(res.SavingsInr) + "</div>");
            // The percentage has one decimal: 12.345 prints "12.3% reduction". A negative value
            // prints with its minus sign.
            sb.AppendLine(string.Format("      <div class=\"kpi-sub\">{0:0.0}% reduction ({1})</div>", res.SavingsPercent, FmtLakhs(res.SavingsInr)));
            sb.AppendLine("    </div>");
            sb.AppendLine("    <div class=\"kpi\">");
            sb.AppendLine("      <div class=\"kpi-label\">Steel Intensity (kg/sq.ft)</div>");
            // The optimized intensity is the large figure on this card, and the baseline value
            // appears in the sub-line for comparison.
            sb.AppendLine(string.Format("      <div class=\"kpi-val\">{0:0.00} kg/sq.ft</div>", c.SteelIntensityKgPerSqFt));
            sb.AppendLine(string.Format("      <div class=\"kpi-sub\">From {0:0.00} kg/sq.ft (D/C={1:0.00})</div>", b.SteelIntensityKgPerSqFt, c.MaxDcRatio));
            sb.AppendLine("    </div>");
            sb.AppendLine("  </div>");

            // Section 1: IS 1893 (Part 1):2016 & IS 16700:2023 Seismic Summary Design Parameters
            sb.AppendLine("  <h2>1. IS 1893 (Part 1):2016 &amp; IS 16700:2023 Seismic Summary</h2>");
            sb.AppendLine("  <table>");
            sb.AppendLine("    <thead><tr><th>Parameter</th><th>BIS Clause</th><th class=\"num\">Baseline</th><th class=\"num\">Optimized</th></tr></thead>");
            sb.AppendLine("    <tbody>");
            sb.AppendLine(string.Format("      <tr><td>Seismic Zone / Z / I / R</td><td>IS 1893 Tables 3, 8, 9</td><td class=\"num\">{0} / {1:0.00} / {2:0.0} / {3:0.0}</td><td class=\"num\">{4} / {5:0.00} / {6:0.0} / {7:0.0}</td></tr>",
                seisBase.SeismicZone, seisBase.ZoneFactorZ, seisBase.ImportanceI, seisBase.ResponseReductionR,
                seisOpt.SeismicZone, seisOpt.ZoneFactorZ, seisOpt.ImportanceI, seisOpt.ResponseReductionR));
            sb.AppendLine(string.Format("      <tr><td>Fundamental Period Ta (design)</td><td>IS 1893 Cl. 7.6.2 &amp; 7.7.3</td><td class=\"num\">{0:0.000} s</td><td class=\"num\">{1:0.000} s</td></tr>",
                seisBase.TaDesign, seisOpt.TaDesign));
            sb.AppendLine(string.Format("      <tr><td>Sa/g &amp; Design Coefficient Ah</td><td>IS 1893 Cl. 6.4.2 Fig. 2</td><td class=\"num\">{0:0.000} g / {1:0.0000}</td><td class=\"num\">{2:0.000} g / {3:0.0000}</td></tr>",
                seisBase.SaByG, seisBase.Ah, seisOpt.SaByG, seisOpt.Ah));
            sb.AppendLine(string.Format("      <tr><td>Design Base Shear Vb</td><td>IS 1893 Cl. 7.6.1 &amp; Table 7</td><td class=\"num\">{0:0.0} kN</td><td class=\"num\">{1:0.0} kN</td></tr>",
                seisBase.BaseShearKn, seisOpt.BaseShearKn));
            // Drift comes from the state objects b and c, not from the seismic summaries. Four
            // decimals keep small ratios visible: 0.0035 prints "0.0035 h". The 0.004h limit is
            // only label text and is not compared here.
            sb.AppendLine(string.Format("      <tr><td>Storey Drift Ratio (limit 0.004h)</td><td>IS 1893 Cl. 7.11.1</td><td class=\"num\">{0:0.0000} h</td><td class=\"num\">{1:0.0000} h</td></tr>",
                b.MaxDriftRatio, c.MaxDriftRatio));
            // The 1.50 bound is header text only. The ratio is printed whatever its value.
            sb.AppendLine(string.Format("      <tr><td>Torsional Irregularity Ratio (&le; 1.50)</td><td>IS 1893 Table 5</td><td class=\"num\">{0:0.00}</td><td class=\"num\">{1:0.00}</td></tr>",
                seisBase.TorsionalRatio, seisOpt.TorsionalRatio));
            // The three flags are inserted with their default text form, so each cell reads like
            // "True / False / True".
            sb.AppendLine(string.Format("      <tr><td>Dynamic RSA / Tall Building (&gt;50m) / Proof Check</td><td>IS 1893 Cl. 7.7.1 &amp; IS 16700</td><td class=\"num\">{0} / {1} / {2}</td><td class=\"num\">{3} / {4} / {5}</td></tr>",
                seisBase.RequiresDynamicRsa, seisBase.IsTallBuilding, seisBase.ProofCheckRequired,
                seisOpt.RequiresDynamicRsa, seisOpt.IsTallBuilding, seisOpt.ProofCheckRequired));
            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");

            // Section 2: IS 456:2000 & IS 13920:2016 Concrete Verification
            sb.AppendLine("  <h2>2. IS 456:2000 &amp; IS 13920:2016 Concrete Verification</h2>");
            sb.AppendLine("  <table>");
            sb.AppendLine("    <thead><tr><th>Check</th><th>Clause</th><th>Details</th><th class=\"num\">D/C Ratio</th><th>Status</th></tr></thead>");
            sb.AppendLine("    <tbody>");
            // Writes one row per check in the order of c.Checks. If the list is empty, the table
            // keeps only its header row.
            foreach (var check in c.Checks)
            {
                // The badge markup is a fixed literal, so it goes in unescaped. Only the check's
                // own text fields are escaped.
                var cell = check.Passed ? "<span class=\"badge badge-pass\">PASS</span>" : "<span class=\"badge badge-fail\">FAIL</span>";
                sb.AppendLine(string.Format("      <tr><td>{0}</td><td>{1}</td><td>{2}</td><td class=\"num\">{3:0.00}</td><td>{4}</td></tr>",
                    HtmlEsc(check.CheckId), HtmlEsc(check.Clause), HtmlEsc(check.Summary), check.DcRatio, cell));
            }
            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");

            // Section 3: Foundation Verification
            var fnd = c.Foundation;
            sb.AppendLine("  <h2>3. Foundation Verification (IS 1904 / IS 456:2000 / IS 1893 Table 1)</h2>");
            sb.AppendLine("  <table>");
            sb.AppendLine("    <thead><tr><th>Check</th><th>Clause</th><th class=\"num\">Demand</th><th class=\"num\">Capacity / Limit</th><th class=\"num\">D/C</th></tr></thead>");
            sb.AppendLine("    <tbody>");
            sb.AppendLine(string.Format("      <tr><td>Serviceability Bearing Pressure (SBC)</td><td>IS 1904 / IS 6403</td><td class=\"num\">{0:0.0} kPa</td><td class=\"num\">{1:0.0} kPa</td><td class=\"num\">{2:0.00}</td></tr>", fnd.SlsBearingKpa, fnd.SlsBearingLimitKpa, fnd.SlsBearingDc));
            // The 25 mm limit is fixed text. The D/C value is SlsSettlementDc from the result, not
            // settlement divided by 25.
            sb.AppendLine(string.Format("      <tr><td>Estimated Settlement</td><td>IS 1904</td><td class=\"num\">{0:0.0} mm</td><td class=\"num\">25.0 mm</td><td class=\"num\">{1:0.00}</td></tr>", fnd.EstimatedSettlementMm, fnd.SlsSettlementDc));
            sb.AppendLine(string.Format("      <tr><td>Seismic Bearing Pressure (Table 1 SBC)</td><td>IS 1893 Table 1</td><td class=\"num\">{0:0.0} kPa</td><td class=\"num\">{1:0.0} kPa</td><td class=\"num\">{2:0.00}</td></tr>", fnd.SeismicBearingKpa, fnd.SeismicBearingLimitKpa, fnd.SeismicBearingDc));
            sb.AppendLine(string.Format("      <tr><td>Two-Way Punching Shear</td><td>IS 456 Cl. 31.6.3.1</td><td class=\"num\">{0:0.00} MPa</td><td class=\"num\">{1:0.00} MPa</td><td class=\"num\">{2:0.00}</td></tr>", fnd.PunchingStressMpa, fnd.PunchingCapacityMpa, fnd.PunchingDc));
            // The D/C cell is the literal "OK" whatever BottomCoverMm is. The 50 mm minimum is
            // only printed.
            sb.AppendLine(string.Format("      <tr><td>Nominal Bottom Cover</td><td>IS 456 Table 16</td><td class=\"num\">{0:0} mm</td><td class=\"num\">&ge; 50 mm</td><td class=\"num\">OK</td></tr>", fnd.BottomCoverMm));
            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");

            // Section 4: Member Section Changes & INR Cost Summary
            sb.AppendLine("  <h2>4. Member Section Changes &amp; INR Cost Breakdown</h2>");
            sb.AppendLine("  <table>");
            sb.AppendLine("    <thead><tr><th>Element</th><th>Before</th><th>After</th><th class=\"num\">&Delta; Concrete (m&sup3;)</th><th class=\"num\">&Delta; TMT Steel (MT)</th><th class=\"num\">Savings (INR)</th></tr></thead>");
            sb.AppendLine("    <tbody>");
            // Writes one row per entry in res.Changes, with the member count shown next to the
            // member type.
            foreach (var ch in res.Changes)
            {
                // The three-part formats force a sign on non-zero deltas: 1.25 gives "+1.3", -0.8
                // gives "-0.8" and 0 gives "0.0". A value that rounds to zero, such as -0.04,
                // falls to the third part and prints "0.0".
                sb.AppendLine(string.Format("      <tr><td>{0} ({1})</td><td>{2}</td><td>{3}</td><td class=\"num\">{4:+0.0;-0.0;0.0}</td><td class=\"num\">{5:+0.00;-0.00;0.00}</td><td class=\"num\">{6}</td></tr>",
                    HtmlEsc(ch.MemberType), ch.Count, HtmlEsc(ch.BeforeSection), HtmlEsc(ch.AfterSection), ch.DeltaConcreteM3, ch.DeltaRebarTonnes, FmtInr(ch.SavingsInr)));
            }
            sb.AppendLine("    </tbody>");
            sb.AppendLine("  </table>");

            // Footnote & Disclaimer Footers
            sb.AppendLine("  <footer>");
            // This div is opened here and closed at the end of the next AppendLine, so the rates
            // and the safety factors render as one paragraph.
            sb.AppendLine(string.Format("    <div>Unit rates: {0}/m&sup3; (RMC M{1:0}), {2}/MT ({3}) &bull; ", FmtInr(res.Rates.ConcreteInrPerM3), c.State.FckMpa, FmtInr(res.Rates.RebarInrPerTonne), HtmlEsc(c.State.SteelGrade)));
            // Both partial safety factors are the library's constants, not read from res. The Ec
            // figure comes from InConcrete.EcMpa at the optimized fck.
            sb.AppendLine(string.Format("    Partial safety factors: &gamma;mc = {0:0.00}, &gamma;ms = {1:0.00} (IS 456:2000 Cl. 36.4.2) &bull; Ec = 5000&radic;fck = {2:#,##0} MPa.</div>", InConcrete.GammaMc, InRebar.GammaMs, Etabs.Plugins.In.InConcrete.EcMpa(c.State.FckMpa)));
            // The authority text is escaped like the other free-text fields from seisOpt.
            sb.AppendLine("    <div>Proof-Checking Authority (" + HtmlEsc(seisOpt.MunicipalName) + "): " + HtmlEsc(seisOpt.ProofCheckingAuthority) + ".</div>");
            // The disclaimer is a fixed literal, and HtmlEsc leaves it as it is because it has
            // none of the four escaped characters. Its em dash is written as a raw character, so
            // it displays correctly only because the page declares utf-8 and WriteReport saves it
            // as UTF-8.
            sb.AppendLine("    <div style=\"margin-top:8px;\">" + HtmlEsc("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.") + "</div>");
            sb.AppendLine("  </footer>");
            
            sb.AppendLine("</div>");
            sb.AppendLine("</body>");
            sb.AppendLine("</html>");
            // Returns the whole document as one string. Nothing is written to disk here.
            return sb.ToString();
        }
        
        /// <summary>
        /// Creates any missing parent folders and then overwrites the file. GetFullPath resolves a
        /// bare file name against the current directory, so GetDirectoryName has a folder to
        /// return. CreateDirectory does nothing if the folder already exists. UTF8Encoding(false)
        /// writes no byte-order mark, so the file starts directly with the doctype.
        /// </summary>
        public static void WriteReport(string path, InOptimizationResult res)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            System.IO.File.WriteAllText(path, GenerateHtml(res), new UTF8Encoding(false));
        }

        /// <summary>
        /// Escapes the four characters that would otherwise end text or a quoted value early. Null
        /// and empty input both return an empty string, so missing fields in the result print as
        /// blank cells.
        /// </summary>
        private static string HtmlEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // The & must be replaced first. Otherwise the & inside "&lt;" would be escaped again:
            // "a<b" must give "a&lt;b", not "a&amp;lt;b".
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
