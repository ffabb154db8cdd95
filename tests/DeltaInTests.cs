/*
 * Drives the delta program through `Program.Main` with its verbs `design`, `selftest`, `verdict`,
 * `report` and `step-report`, and checks each verb's exit code and the files it writes. The
 * `verdict` test first runs `design`, because `verdict` reads that design output folder. Two
 * pieces are also tested directly: the seismic summary built from pack values, and the loader that
 * picks between the model's table bundle and a standalone default baseline. Usage errors here
 * return 1.
 */
using System;
using System.IO;
using System.Linq;
using EtabsDeltaIn;
using Etabs.Plugins.In;
using Xunit;

namespace Tests
{
    public class DeltaInTests
    {
        [Fact]
        public void Design_OnExampleModel_WritesOutputsInBundleMode()
        {
            string outDir = Path.Combine(ModelDir.Scratch("delta-design"), "out");
            // `design` takes the model folder and an output folder. The exit code is checked only
            // at the end, because it depends on whether the optimized design passes.
            int rc = Program.Main(new[] { "design", ModelDir.Model, outDir });

            foreach (var f in new[] { "changes.csv", "seismic-is1893.csv", "seismic.csv", "summary.csv", "summary.json", "report.html" })
                Assert.True(File.Exists(Path.Combine(outDir, f)), f);
            // `summary.json` is parsed as a flat object whose values are compared as text, which
            // is why the pass flag is compared with the string "true".
            var summary = SimpleJson.ParseFlatObject(File.ReadAllText(Path.Combine(outDir, "summary.json")));
            Assert.Equal("Bundle", summary["sourceMode"]);
            // Exit code 0 only when the optimized design passes every check.
            Assert.Equal(summary["allChecksPassed"] == "true" ? 0 : 1, rc);
        }

        [Fact]
        public void SelfTest_PassesEveryCheck()
        {
            Assert.Equal(0, Program.Main(new[] { "selftest" }));
        }

        [Fact]
        public void Verdict_OnTheDesignFolder_CountsTheExampleFailures()
        {
            // A copy of the model is used so that `verify-report.md` is written outside the shared
            // example.
            string verifyDir = ModelDir.CopyModel("delta-verdict");
            string designDir = Path.Combine(ModelDir.Scratch("delta-verdict-design"), "out");
            // The design's exit code is ignored here, because only its output folder is needed.
            Program.Main(new[] { "design", ModelDir.Model, designDir });
            Assert.Equal(0, Program.Main(new[] { "verdict", verifyDir, designDir }));
            // the example fails column PMM, beam flexure/shear, SCWB, joint shear, wall shear and boundary
            var rows = File.ReadAllLines(Path.Combine(verifyDir, "verify-report.md"));
            // Each check that fails writes one report row ending in a FAIL cell, so six such rows
            // match the six failures listed above.
            Assert.Equal(6, rows.Count(l => l.EndsWith("| FAIL |")));
        }

        [Fact]
        public void Report_RerunsTheBundleInTheOutputFolder()
        {
            string outDir = ModelDir.CopyModel("delta-report");
            // `report` re-reads the bundle in the folder it is given and writes `report.html`
            // there, so it gets a model copy.
            Assert.Equal(0, Program.Main(new[] { "report", outDir }));
            // the example's own height, not the standalone default
            Assert.Contains("Height 9.6 m", File.ReadAllText(Path.Combine(outDir, "report.html")));
        }

        [Fact]
        public void StepReport_WritesTheDesignOutputsIntoTheStepFolder()
        {
            string stepDir = Path.Combine(ModelDir.Scratch("delta-step"), "step");
            // The arguments are the model, a trace CSV path inside the step folder, and the step
            // folder itself.
            Assert.Equal(0, Program.Main(new[] { "step-report", ModelDir.Model, Path.Combine(stepDir, "trace.csv"), stepDir }));
            Assert.True(File.Exists(Path.Combine(stepDir, "summary.json")));
            Assert.True(File.Exists(Path.Combine(stepDir, "report.html")));
        }

        [Fact]
        public void UsageErrors_ReturnOne()
        {
            Assert.Equal(1, Program.Main(new string[0]));
            // An unknown verb, even with spaces around it, is a usage error.
            Assert.Equal(1, Program.Main(new[] { "  Bogus " }));
            // `design` without its output folder is also a usage error.
            Assert.Equal(1, Program.Main(new[] { "design", ModelDir.Model }));
        }

        [Fact]
        public void SeismicSummary_FollowsPackAndIs1893()
        {
            var pack = new InPackValues { InJurisdiction = "UDCPR", InSeismicZone = "ZoneIV", InHeightM = 24, InWeightKn = 20000 };
            // The model period is 0.95 s, and the zero weight makes `Evaluate` use the pack weight
            // of 20000 kN.
            var s = SeismicIs1893.Evaluate(pack, 0.95, 0d, 1.6);
            Assert.Equal(InMunicipalJurisdiction.Maharashtra_UDCPR, s.Jurisdiction);
            Assert.True(s.ProofCheckRequired);                  // 24 m >= 15 m
            Assert.Equal(0.24, s.ZoneFactorZ, 6);
            Assert.Equal(20000, s.SeismicWeightKn, 6);          // weight 0 takes the pack weight
            // The empirical period for 24 m is 0.075·24^0.75 ≈ 0.075·10.84 ≈ 0.81 s. It is shorter
            // than the model's 0.95 s, so it becomes the design period.
            double ta = 0.075 * Math.Pow(24, 0.75);
            Assert.Equal(ta, s.TaDesign, 6);                    // shorter of model 0.95 s and empirical
            // The 0.12 is half of the 0.24 zone factor asserted above. With Ta ≈ 0.81 s, 1.36/Ta ≈
            // 1.67, so Ah ≈ 0.12·0.2·1.67 ≈ 0.040 and the base shear is about 800 kN.
            Assert.Equal(0.12 * (1.0 / 5.0) * (1.36 / ta), s.Ah, 9);
            Assert.Equal(s.Ah * 20000, s.BaseShearKn, 6);
            Assert.True(s.IsTorsionallyIrregular && s.RequiresDynamicRsa && s.DuctileDetailingMandatory);
            Assert.False(s.IsTallBuilding);

            // A 200 m Zone II tower: Ah falls below the Table 7 minimum of 0.7%, which then governs.
            var tall = new InPackValues { InSeismicZone = "II", InHeightM = 200, InWeightKn = 100000 };
            // The weight here is passed as 100000 kN directly. At a 5 s model period, Ah drops
            // below the minimum, so the minimum of 0.7 % × 100000 kN = 700 kN becomes the base
            // shear.
            var t = SeismicIs1893.Evaluate(tall, 5.0, 100000, 1.0);
            Assert.True(t.Ah < 0.007 && t.IsTallBuilding && !t.DuctileDetailingMandatory && !t.IsTorsionallyIrregular);
            Assert.Equal(700, t.BaseShearKn, 6);
            Assert.Equal(t.BaseShearMinKn, t.BaseShearKn, 6);
        }

        [Fact]
        public void BundleGate_TablesDumpReadsModel_EmptyFolderStaysStandalone()
        {
            // A bundle read may change the pack height, so each call gets its own pack.
            DeltaInOptimizer.LoadBaselineFromBundleOrDefault(ModelDir.Model, InPackValues.Load(ModelDir.Model), out string mode);
            Assert.Equal("Bundle", mode);

            var pack = new InPackValues();
            // An empty scratch folder holds no tables, so the loader reports Standalone. The
            // baseline it returns must match `CreateDefaultBaseline` for the same pack, compared
            // here by column count.
            var st = DeltaInOptimizer.LoadBaselineFromBundleOrDefault(ModelDir.Scratch("delta-empty"), pack, out string empty);
            Assert.Equal("Standalone", empty);
            Assert.Equal(DeltaInOptimizer.CreateDefaultBaseline(pack).ColumnCount, st.ColumnCount);
        }
    }
}
