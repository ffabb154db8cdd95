using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>InReport's compliance matrix filled from the results of the controls run before it
    /// in the same host run.</summary>
    public class ReportChainTests
    {
        /// <summary>Runs the host on a model; returns its exit code and InReport's proof-check
        /// markdown.</summary>
        static (int Exit, string[] Md) Host(string model, params string[] controlsAndSettings)
        {
            string outDir = ModelDir.Scratch("report-chain");
            var args = new[] { model }.Concat(controlsAndSettings).Concat(new[] { "--out", outDir }).ToArray();
            int exit = Etabs.Sdk.Host.Program.Main(args);
            return (exit, File.ReadAllLines(Path.Combine(outDir, "IN-ProofCheck-IIT-Package.md")));
        }

        /// <summary>The status cell of a module's compliance row.</summary>
        static string Row(string[] md, string module)
        {
            string line = md.Single(l => l.StartsWith("| " + module + " |"));
            return line.TrimEnd(' ', '|').Split('|').Last().Trim(' ', '*');
        }

        [Fact]
        public void ChainFillsTheRowsOfTheChecksThatRan()
        {
            var (_, md) = Host(ModelDir.Model, "InAutoModel", "InDrift", "InScwb", "InJointShear", "InBoundaryZone",
                "InIrregularity", "InFoundationDesign", "InTallBuilding", "InDrawings", "InReport");
            var expected = new Dictionary<string, string>
            {
                { "Irregularities", "WARNING" }, { "Storey Drift", "PASS" }, { "Tall Building (IS 16700)", "PASS" },
                { "IS 13920 SCWB", "FAIL" }, { "IS 13920 Joint Shear", "FAIL" }, { "IS 13920 Shear Walls", "PASS" },
                { "Foundation / Piles", "PASS" }
            };
            foreach (var kv in expected) Assert.Equal(kv.Value, Row(md, kv.Key));
            // Only the base-shear scaling row stays pending: InReport takes a response-spectrum case by its
            // name (SPEC, RSA, RSX, RSY, DYN) and the example's are SPX and SPY.
            Assert.Contains("- **Compliance Summary:** 4 PASS, 2 FAIL, 2 WARNING, 1 PENDING", md);
        }

        [Fact]
        public void FailingDriftCheckFailsTheDriftRow()
        {
            // Drifts ten times the example's (0.0011 -> 0.011 > 0.004).
            string model = ModelDir.CopyModel("report-chain-drift");
            string csv = Path.Combine(model, "tables", "Story_Drifts.csv");
            var lines = File.ReadAllLines(csv);
            for (int i = 1; i < lines.Length; i++)
            {
                var cells = lines[i].Split(',');
                cells[5] = (10 * double.Parse(cells[5], CultureInfo.InvariantCulture)).ToString("R", CultureInfo.InvariantCulture);
                lines[i] = string.Join(",", cells);
            }
            File.WriteAllLines(csv, lines);

            var (exit, md) = Host(model, "InDrift", "InReport");
            Assert.Equal("FAIL", Row(md, "Storey Drift"));
            Assert.Equal(1, exit);
        }

        [Fact]
        public void IrregularityFlagWarnsTheIrregularityRow()
        {
            var (_, md) = Host(ModelDir.Model, "InIrregularity", "InReport", "ReentrantRatioPct=30");
            Assert.Equal("WARNING", Row(md, "Irregularities"));
            // the example's torsion (EQY max/avg drift 1.98 > 1.5) is one flag, the re-entrant corner the second
            Assert.Contains(md, l => l.StartsWith("| Irregularities |") && l.Contains("| 2 flags |"));
        }
    }
}
