/*
 * Command-line front end that routes the first argument to a subcommand and maps results to exit
 * codes. The design, verdict, report and step-report commands share one pipeline.
 * InPackValues.Load resolves inputs from a bundle or directory plus flags,
 * InCostRates.FromEnvironment builds prices, DeltaInOptimizer.Optimize runs, and the result is
 * written as output files, an HTML report or a markdown verdict. Options are found by scanning for
 * a flag and taking the next argument. The self-test runs fixed-value checks in sequence and
 * throws on the first failure, which Main turns into exit code 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Command-line entry point: design, verdict, report, step-report and selftest.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Exit codes: 0 for success, 1 for missing arguments, an unknown command, or a design
        /// whose checks fail, and 2 for any exception, including a failed self-test assertion.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                PrintUsage();
                return 1;
            }

            // The command is trimmed and lower-cased, so " Design" is accepted; option flags are
            // matched case-insensitively in GetOption.
            string command = args[0].Trim().ToLowerInvariant();
            try
            {
                if (command == "selftest") return RunSelfTest();
                // All three command names run the same design routine.
                if (command == "design" || command == "optimize" || command == "dominance") return RunDesign(args);
                if (command == "verdict") return RunVerdict(args);
                if (command == "report") return RunReport(args);
                if (command == "step-report") return RunStepReport(args);

                Console.Error.WriteLine("Unknown command: " + command);
                PrintUsage();
                return 1;
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, without a stack trace.
                Console.Error.WriteLine("[delta-in] ERROR: " + ex.Message);
                return 2;
            }
        }

        private static void PrintUsage()
        {
            Console.WriteLine("delta-in — Standalone Indian Concrete Delta Optimizer (IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023)");
            Console.WriteLine("Usage:");
            Console.WriteLine("  delta-in selftest");
            Console.WriteLine("  delta-in design|optimize|dominance <bundle> <outdir> [--jurisdiction National|BMC|UDCPR|Delhi|Gujarat|TamilNadu|Karnataka|Hill] [--zone II|III|IV|V] [--concrete-inr <val>] [--rebar-inr <val>]");
            Console.WriteLine("  delta-in verdict <verifyDir> <designDir> [--jurisdiction ...]");
            Console.WriteLine("  delta-in report <outdir> [--jurisdiction ...]");
            Console.WriteLine("  delta-in step-report <bundle> <traceCsv> <stepDir> [--jurisdiction ...]");
        }

        private static int RunDesign(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: delta-in design <bundle> <outdir> [--jurisdiction ...] [--zone ...] [--concrete-inr <val>] [--rebar-inr <val>]");
                return 1;
            }

            string bundle = args[1];
            string outDir = args[2];
            // "--province" is an alias read only when "--jurisdiction" is absent.
            string jurisdiction = GetOption(args, "--jurisdiction") ?? GetOption(args, "--province");
            string zone = GetOption(args, "--zone");

            // "--concrete-price" is an alias for the same per-cubic-metre rate.
            double? concreteInr = GetDoubleOption(args, "--concrete-inr") ?? GetDoubleOption(args, "--concrete-price");
            double? rebarInr = GetDoubleOption(args, "--rebar-inr");
            // When no per-tonne rebar rate is given, a per-kilogram "--steel-price" is scaled by
            // 1000. For example, 62 becomes 62000 per tonne. A zero or negative value is ignored
            // and leaves the rate null.
            if (!rebarInr.HasValue)
            {
                double? steelPerKg = GetDoubleOption(args, "--steel-price");
                if (steelPerKg.HasValue && steelPerKg.Value > 0d)
                {
                    rebarInr = steelPerKg.Value * 1000d;
                }
            }

            // The bundle path serves twice: Load looks for _pack_values.json in it, and Optimize
            // receives it as its input source.
            InPackValues values = InPackValues.Load(bundle, jurisdiction, zone);
            InCostRates rates = InCostRates.FromEnvironment(concreteInr, rebarInr);
            InOptimizationResult result = DeltaInOptimizer.Optimize(bundle, values, rates);
            DeltaInOptimizer.WriteOutputs(outDir, result);
            DeltaInReport.WriteReport(Path.Combine(outDir, "report.html"), result);

            // Console summary of source mode, jurisdiction, zone, baseline and optimized cost,
            // steel intensity and savings.
            Console.WriteLine(string.Format("[delta-in] Completed ({0}, {1}, {2}).", result.SourceMode, values.Jurisdiction, result.Optimized.Seismic.SeismicZone));
            Console.WriteLine(string.Format("[delta-in] Baseline: Rs {0:N0} INR ({1:0.00} kg/sq.ft) -> Optimized: Rs {2:N0} INR ({3:0.00} kg/sq.ft).",
                result.Baseline.TotalCostInr, result.Baseline.SteelIntensityKgPerSqFt, result.Optimized.TotalCostInr, result.Optimized.SteelIntensityKgPerSqFt));
            Console.WriteLine(string.Format("[delta-in] Net Savings: Rs {0:N0} INR ({1:0.0}%).", result.SavingsInr, result.SavingsPercent));
            Console.WriteLine("[delta-in] Outputs written to: " + Path.GetFullPath(outDir));
            // Outputs and the report are written before this test, so a run that fails checks
            // still leaves its files but exits with 1.
            return result.Optimized.AllChecksPassed ? 0 : 1;
        }

        private static int RunVerdict(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: delta-in verdict <verifyDir> <designDir> [--jurisdiction ...]");
                return 1;
            }

            string verifyDir = args[1];
            string designDir = args[2];
            string jurisdiction = GetOption(args, "--jurisdiction") ?? GetOption(args, "--province");
            string zone = GetOption(args, "--zone");

            // The verify directory is both the pack-values location and the optimizer input. Rates
            // come from FromEnvironment with no CLI prices.
            InPackValues values = InPackValues.Load(verifyDir, jurisdiction, zone);
            InCostRates rates = InCostRates.FromEnvironment(null, null);
            InOptimizationResult result = DeltaInOptimizer.Optimize(verifyDir, values, rates);

            int failures = 0;
            var md = new StringBuilder();
            md.AppendLine("# Delta-IN BIS Verification Verdict");
            md.AppendLine();
            md.AppendLine("- **Standards**: IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023");
            md.AppendLine("- **Jurisdiction**: " + result.Optimized.Seismic.MunicipalName + " (" + result.Optimized.Seismic.ByeLaw + ")");
            md.AppendLine(string.Format("- **Seismic Zone**: {0} (Z = {1:0.00})", result.Optimized.Seismic.SeismicZone, result.Optimized.Seismic.ZoneFactorZ));
            md.AppendLine(string.Format("- **Steel Intensity**: {0:0.00} kg/sq.ft", result.Optimized.SteelIntensityKgPerSqFt));
            md.AppendLine();
            md.AppendLine("| Check | Clause | Fails / Total | D/C | Status |");
            md.AppendLine("|---|---|---|---|---|");

            // Each check adds at most one failure, which is why the table shows a denominator of 1
            // per row.
            foreach (InCheckResult check in result.Optimized.Checks)
            {
                int failed = check.Passed ? 0 : 1;
                failures += failed;
                md.AppendLine(string.Format("| {0} | {1} | **{2}** / 1 | {3:0.00} | {4} |", check.CheckId, check.Clause, failed, check.DcRatio, check.Passed ? "PASS" : "FAIL"));
            }

            // The foundation result is appended as an extra row and counted in the same failure
            // total.
            int foundationFailed = result.Optimized.Foundation.Passed ? 0 : 1;
            failures += foundationFailed;
            md.AppendLine(string.Format("| FOUNDATION | IS 1904 / IS 456 Cl. 31.6.3.1 | **{0}** / 1 | {1:0.00} | {2} |",
                foundationFailed, result.Optimized.Foundation.MaxDc, result.Optimized.Foundation.Passed ? "PASS" : "FAIL"));
            md.AppendLine();
            md.AppendLine("DISCLAIMER: Generated by etabsplugin (India Edition — BIS IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023). All analysis results, reinforcement layouts, BBS quantities, and GFC drawings MUST be independently reviewed, verified, and signed by a licensed Structural Engineer on Record (SEoR) and Proof Consultant (IIT/NIT where mandated) prior to construction.");

            // The directory is created before writing, and the markdown is saved as UTF-8 without
            // a byte-order mark.
            Directory.CreateDirectory(verifyDir);
            File.WriteAllText(Path.Combine(verifyDir, "verify-report.md"), md.ToString(), new UTF8Encoding(false));
            // Design outputs are refreshed only when the design directory already exists;
            // otherwise that step is skipped without a message.
            if (Directory.Exists(designDir))
            {
                DeltaInOptimizer.WriteOutputs(designDir, result);
            }

            Console.WriteLine(string.Format("[delta-in] Verdict complete: {0} failure(s).", failures));
            return 0;
        }

        private static int RunReport(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: delta-in report <outdir> [--jurisdiction ...]");
                return 1;
            }

            string outDir = args[1];
            string jurisdiction = GetOption(args, "--jurisdiction") ?? GetOption(args, "--province");
            string zone = GetOption(args, "--zone");
            string summaryPath = Path.Combine(outDir, "summary.json");

            // When no jurisdiction flag is given, summary.json from a previous run supplies it.
            // The saved zone is read only inside this branch and only without a "--zone" flag.
            // With "--jurisdiction" given but no "--zone", the saved zone is not used.
            if (string.IsNullOrWhiteSpace(jurisdiction) && File.Exists(summaryPath))
            {
                Dictionary<string, string> summary = SimpleJson.ParseFlatObject(File.ReadAllText(summaryPath, Encoding.UTF8));
                if (summary.TryGetValue("jurisdiction", out string savedJurisdiction) && !string.IsNullOrWhiteSpace(savedJurisdiction))
                {
                    jurisdiction = savedJurisdiction;
                }
                if (string.IsNullOrWhiteSpace(zone) && summary.TryGetValue("seismicZone", out string savedZone) && !string.IsNullOrWhiteSpace(savedZone))
                {
                    zone = savedZone;
                }
            }

            // The output directory acts as the bundle, so _pack_values.json is looked for there or
            // in its "tables" subfolder. The optimizer is then re-run to produce the report.
            InPackValues values = InPackValues.Load(outDir, jurisdiction, zone);
            InCostRates rates = InCostRates.FromEnvironment(null, null);
            InOptimizationResult result = DeltaInOptimizer.Optimize(outDir, values, rates);
            string reportPath = Path.Combine(outDir, "report.html");
            DeltaInReport.WriteReport(reportPath, result);
            Console.WriteLine("[delta-in] Report generated: " + Path.GetFullPath(reportPath));
            return 0;
        }

        private static int RunStepReport(string[] args)
        {
            // Requires bundle, trace CSV and step directory positions. Prices are resolved as in
            // RunDesign, and outputs plus the report go to the step directory. No console summary
            // is printed, and the exit code does not depend on check results.
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: delta-in step-report <bundle> <traceCsv> <stepDir> [--jurisdiction ...]");
                return 1;
            }

            string bundle = args[1];
            string stepDir = args[3];
            string jurisdiction = GetOption(args, "--jurisdiction") ?? GetOption(args, "--province");
            string zone = GetOption(args, "--zone");

            double? concreteInr = GetDoubleOption(args, "--concrete-inr") ?? GetDoubleOption(args, "--concrete-price");
            double? rebarInr = GetDoubleOption(args, "--rebar-inr");
            if (!rebarInr.HasValue)
            {
                double? steelPerKg = GetDoubleOption(args, "--steel-price");
                if (steelPerKg.HasValue && steelPerKg.Value > 0d)
                {
                    rebarInr = steelPerKg.Value * 1000d;
                }
            }

            InPackValues values = InPackValues.Load(bundle, jurisdiction, zone);
            InCostRates rates = InCostRates.FromEnvironment(concreteInr, rebarInr);
            InOptimizationResult result = DeltaInOptimizer.Optimize(bundle, values, rates);
            DeltaInOptimizer.WriteOutputs(stepDir, result);
            DeltaInReport.WriteReport(Path.Combine(stepDir, "report.html"), result);
            return 0;
        }

        /// <summary>
        /// Runs the assertions in order. The first failing one throws and ends the run, so later
        /// checks are not reached; Main then prints the message and returns 2.
        /// </summary>
        private static int RunSelfTest()
        {
            int passed = 0;
            // The local function captures "passed", so the final banner reports how many
            // assertions succeeded.
            void Assert(bool condition, string name)
            {
                if (!condition)
                {
                    throw new InvalidOperationException("SelfTest FAILED: " + name);
                }
                passed++;
                Console.WriteLine("  [PASS] " + name);
            }

            Console.WriteLine("[delta-in] Running Indian Concrete Delta Optimizer Self-Test...");

            // Load with a null path skips JSON. Because a zone override is supplied, the
            // jurisdiction defaults switch does not run, so the zone comes from "ZoneIV" and the
            // wind speed stays at 44.
            InSeismicSummary seismic = SeismicIs1893.Evaluate(InPackValues.Load(null, "Delhi", "ZoneIV"), 0.95, 0d, 1.18);
            Assert(seismic.SeismicZone == Etabs.Plugins.In.InSeismicZone.ZoneIV && Math.Abs(seismic.ZoneFactorZ - 0.24) < 1e-6, "IS 1893:2016 Zone IV Z=0.24");
            Assert(Math.Abs(seismic.DriftLimitRatio - 0.004) < 1e-6, "IS 1893:2016 Cl. 7.11.1 0.004h drift limit");
            Assert(seismic.BaseShearKn >= seismic.BaseShearMinKn - 1e-6, "IS 1893:2016 Table 7 Vb >= Vb_min");
            Assert(seismic.RequiresDynamicRsa && seismic.DuctileDetailingMandatory, "IS 1893 Cl. 7.7.1 RSA & IS 13920 mandatory in Zone IV");
            Assert(Math.Abs(Etabs.Plugins.In.InConcrete.GammaMc - 1.5) < 1e-6 && Math.Abs(Etabs.Plugins.In.InRebar.GammaMs - 1.15) < 1e-6, "IS 456 Cl. 36.4.2 gamma_mc=1.5, gamma_ms=1.15");
            Assert(Math.Abs(Etabs.Plugins.In.InConcrete.EcMpa(30d) - 5000d * Math.Sqrt(30d)) < 1e-6, "IS 456 Cl. 6.2.3.1 Ec = 5000*sqrt(fck)");
            // Unit weight is d²/162: 16² = 256, and 256 / 162 ≈ 1.5802 kg/m.
            Assert(Math.Abs(Etabs.Plugins.In.InRebar.UnitWeightKgPerM(16) - 1.5802469135802468) < 1e-6, "IS 1786 / IS 2502 d^2/162 unit weight");

            // The flags are compared at false/false against true/true, with exact double equality
            // on the returned modifier values.
            Dictionary<string, double> plainModifiers = DeltaInChecks.EffectiveStiffnessModifiers(false, false);
            Dictionary<string, double> setbackModifiers = DeltaInChecks.EffectiveStiffnessModifiers(true, true);
            Assert(plainModifiers["Beam_Ie_Ig"] == 0.35 && setbackModifiers["Column_Ie_Ig"] == 0.9, "IS 1893 & IS 16700 stiffness modifiers");

            // The column capacity from this check is reused by the strong-column weak-beam
            // assertion below.
            double columnCapacityKnm;
            bool columnOk = DeltaInChecks.CheckColumn(new InColumnCheckInput
            {
                WidthMm = 550d,
                DepthMm = 550d,
                BarCount = 12,
                BarDiaMm = 20,
                FckMpa = 30d,
                FyMpa = 500d,
                PuKn = 1800d,
                MuxKnm = 160d,
                MuyKnm = 100d
            }, out columnCapacityKnm).Passed && columnCapacityKnm > 200d;
            Assert(columnOk, "IS 456 Cl. 39 & IS 13920 Cl. 7 Column PMM");

            // The beam has four top bars against three bottom bars of the same diameter, and the
            // test expects the hogging capacity to exceed the sagging one.
            double beamHogCapacityKnm, beamSagCapacityKnm;
            bool beamOk = DeltaInChecks.CheckBeam(new InBeamCheckInput
            {
                WidthMm = 300d,
                DepthMm = 600d,
                TopBarCount = 4,
                BotBarCount = 3,
                BarDiaMm = 20,
                FckMpa = 30d,
                FyMpa = 500d,
                MuKnm = 200d,
                VuKn = 160d
            }, out beamHogCapacityKnm, out beamSagCapacityKnm).Passed && beamHogCapacityKnm > beamSagCapacityKnm;
            Assert(beamOk, "IS 456 Cl. 38/40 & IS 13920 Cl. 6 Beam flexure & shear");

            // The single column capacity is counted twice and compared against the sum of the
            // beam's hogging and sagging capacities computed above.
            Assert(DeltaInChecks.CheckScwb("J1", 2d * columnCapacityKnm, beamHogCapacityKnm + beamSagCapacityKnm).Passed, "IS 13920:2016 Cl. 7.2.1 SCWB Sum(Mc) >= 1.4*Sum(Mb)");
            // The beam steel areas match the beam test: one 20 mm bar is π·20²/4 ≈ 314.16 mm², so
            // four bars give 1256.6 and three give 942.5.
            Assert(DeltaInChecks.CheckJointShear(new InJointCheckInput
            {
                ColWidthMm = 550d,
                ColDepthMm = 550d,
                FckMpa = 30d,
                FyMpa = 500d,
                AsTopBeamMm2 = 1256.6,
                AsBotBeamMm2 = 942.5,
                VcolKn = 180d,
                ConfinedFaces = 4
            }).Passed, "IS 13920:2016 Cl. 9.1 Joint Shear");

            var wall = new InShearWallCheckInput
            {
                LengthMm = 4500d,
                ThicknessMm = 300d,
                FckMpa = 35d,
                FyMpa = 500d,
                PuKn = 4000d,
                MuKnm = 10000d,
                VuKn = 1100d
            };
            Assert(DeltaInChecks.CheckShearWall(wall).Passed && DeltaInChecks.CheckWallBoundaryElement(wall).Passed, "IS 13920 Cl. 10 Shear Wall & Boundary Element");

            // Default foundation input with the same 6500 and 62000 figures used for the optimizer
            // rates below.
            InFoundationResult foundation = DeltaInFoundation.Evaluate(new InFoundationInput(), 6500d, 62000d);
            Assert(foundation.Passed && foundation.BottomCoverMm >= 50d && Math.Abs(foundation.SeismicBearingLimitKpa - 250d) < 1e-6 && foundation.CostInr > 0d,
                "IS 1904 + IS 1893 Table 1 (+25% SBC) + IS 456 Punching + INR cost");

            // A fresh temporary folder named with eight hex characters from a GUID keeps repeated
            // runs apart.
            string tempDir = Path.Combine(Path.GetTempPath(), "delta-in-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                // With "ZoneIII" given as an override, the BMC defaults for wind speed and
                // exposure are not applied, so 44 m/s and Moderate exposure from the property
                // defaults remain.
                InPackValues values = InPackValues.Load(null, "BMC", "ZoneIII");
                var rates = new InCostRates { ConcreteInrPerM3 = 6500d, RebarInrPerTonne = 62000d };
                // A null bundle makes Optimize work from the loaded values alone.
                InOptimizationResult result = DeltaInOptimizer.Optimize(null, values, rates);
                Assert(result.Optimized.AllChecksPassed && result.Optimized.TotalCostInr < result.Baseline.TotalCostInr, "INR Optimizer produces cheaper BIS-compliant design");
                Assert(result.Optimized.SteelIntensityKgPerSqFt > 0.5 && result.Optimized.SteelIntensityKgPerSqFt < result.Baseline.SteelIntensityKgPerSqFt, "Steel intensity (kg/sq.ft) reduced");

                DeltaInOptimizer.WriteOutputs(tempDir, result);
                string reportPath = Path.Combine(tempDir, "report.html");
                DeltaInReport.WriteReport(reportPath, result);

                // These five files must exist and pass the text scan below.
                string[] outputs =
                {
                    Path.Combine(tempDir, "changes.csv"),
                    Path.Combine(tempDir, "summary.json"),
                    Path.Combine(tempDir, "summary.csv"),
                    Path.Combine(tempDir, "seismic-is1893.csv"),
                    reportPath
                };
                foreach (string output in outputs)
                {
                    Assert(File.Exists(output), "Generated output exists: " + Path.GetFileName(output));
                    string text = File.ReadAllText(output, Encoding.UTF8);
                    // "CAD" is matched case-sensitively so that lower-case words containing those
                    // letters do not trip the scan. The other markers are matched
                    // case-insensitively.
                    bool noForeignLeaks = text.IndexOf("CAD", StringComparison.Ordinal) < 0
                        && text.IndexOf("NBC 2020", StringComparison.OrdinalIgnoreCase) < 0
                        && text.IndexOf("CSA A23.3", StringComparison.OrdinalIgnoreCase) < 0
                        && text.IndexOf("Toman", StringComparison.OrdinalIgnoreCase) < 0
                        && text.IndexOf("Standard 2800", StringComparison.OrdinalIgnoreCase) < 0;
                    Assert(noForeignLeaks, "Zero non-Indian code/currency leaks in " + Path.GetFileName(output));
                }

                string report = File.ReadAllText(reportPath, Encoding.UTF8);
                Assert(report.Contains("IS 456:2000") && report.Contains("INR") && report.Contains("kg/sq.ft"), "Indian report terminology (BIS / INR / kg/sq.ft) verified");
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace an assertion exception
                // already propagating from the try block.
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                }
            }

            Console.WriteLine(string.Format("[delta-in] ALL {0} SELF-TESTS PASSED.", passed));
            return 0;
        }

        /// <summary>
        /// Returns the argument after the first matching flag. The loop stops one short of the end,
        /// so a flag given as the last argument with no value yields null.
        /// </summary>
        private static string GetOption(string[] args, string flag)
        {
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
                {
                    return args[i + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// An unparsable value is treated like a missing one and returns null, so the caller's
        /// aliases and fallbacks still apply. Parsing uses the invariant culture.
        /// </summary>
        private static double? GetDoubleOption(string[] args, string flag)
        {
            string raw = GetOption(args, flag);
            if (!string.IsNullOrWhiteSpace(raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                return value;
            }
            return null;
        }
    }
}
