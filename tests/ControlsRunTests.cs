using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using Xunit;
using Host = Etabs.Sdk.Host.Program;

namespace Tests
{
    /// <summary>The model and design controls run through the host on the example model.</summary>
    public class ControlsRunTests
    {
        /// <summary>Runs the controls in one host run on a fresh session of the example.</summary>
        static List<ControlResult> Run(IControl[] controls, string outDir, params string[] settings)
        {
            var session = EtabsSession.Open(ModelDir.Model);
            return Run(session, controls, outDir, settings);
        }

        static List<ControlResult> Run(EtabsSession session, IControl[] controls, string outDir, params string[] settings)
        {
            var s = settings.ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1), StringComparer.OrdinalIgnoreCase);
            try { return Host.Run(session, controls, ModelDir.Model, outDir, s, TextWriter.Null); }
            finally { session.Close(); }
        }

        static object V(ControlResult r, string key) { return r.Values.Last(kv => kv.Key == key).Value; }
        static double N(ControlResult r, string key) { return Convert.ToDouble(V(r, key)); }
        static string[] Row(ControlResult r, string first) { return r.Tables.SelectMany(t => t.Rows).First(x => Equals(x[0], first)).Select(Convert.ToString).ToArray(); }

        [Fact]
        public void FrameChecksOnTheExample()
        {
            var r = Run(new IControl[] { new InDeflection(), new InColumnShear(), new InRebarLayout(), new InPmmRatio(), new InBeamRebar(), new InTorsion() }, "");
            Assert.All(r, x => Assert.True(x.IsOk, x.Message));
            // 36 beams of 5 m with d = 455 mm: L/d 11.0 against 26 x kt 0.98
            Assert.Equal(36, N(r[0], "inDeflTotal")); Assert.Equal(0, N(r[0], "inDeflFail")); Assert.Equal(0.431, N(r[0], "inDeflMaxUtil"));
            // 27 columns, lo = max(450, 3200/6, 450)
            Assert.Equal(27, N(r[1], "inColShearTotal")); Assert.Equal(533.3, N(r[1], "inColMaxLoMm"));
            // the design summaries: 27 columns, 33 beams (B9 in the wall line is not designed)
            Assert.Equal(33, N(r[2], "inRebarBeamCount")); Assert.Equal(27, N(r[2], "inRebarColCount"));
            Assert.Equal(0, N(r[2], "inRebarBeamFail") + N(r[2], "inRebarColFail"));
            // M15 under mild exposure is below IS 456 Table 5's M20
            var m15 = Run(new IControl[] { new InRebarLayout() }, "", "FckMpa=15", "ExposureClass=Mild")[0];
            Assert.Equal("M15 (FAIL)", Row(m15, "Minimum Concrete Grade")[2]);
            Assert.Equal(27, N(r[3], "inColTotal")); Assert.Equal(0, N(r[3], "inColFail"));
            Assert.Equal(0.644, N(r[3], "inMaxPmmRatio")); Assert.Equal(0.008, N(r[3], "inMaxColRho"), 6);
            Assert.Equal(33, N(r[4], "inBeamTotal")); Assert.Equal(0, N(r[4], "inBeamFail"));
            Assert.Equal(33, N(r[5], "inTorsionTotal")); Assert.Equal(0, N(r[5], "inTorsionFail"));
            // reverse moment Me2 from any row of a beam, not only the row of largest shear stress
            Assert.Contains("14 require reverse flexural steel Me2", r[5].Message);
            Assert.Equal(2.66, N(r[5], "inTorsionMaxTuKnM"));
        }

        [Fact]
        public void DrawingsAndReportWriteTheirFiles()
        {
            string outDir = ModelDir.Scratch("controls-files");
            Assert.Equal(0, Host.Main(new[] { ModelDir.Model, "InDrawings", "InReport", "--out", outDir }));
            var dxf = Directory.GetFiles(outDir, "*.dxf");
            Assert.Equal(6, dxf.Length);
            Assert.All(dxf, f => Assert.EndsWith("EOF", File.ReadAllText(f).TrimEnd()));
            // the column schedule holds the example's marks
            Assert.Contains("C5", File.ReadAllText(Path.Combine(outDir, "S102-Column-Schedule.dxf")));
            Assert.True(File.Exists(Path.Combine(outDir, "IN-GFC-Schedules-BBS.html")));
            foreach (string f in new[] { "IN-DBR-Design-Basis-Report", "IN-ProofCheck-IIT-Package" })
            {
                Assert.True(File.Exists(Path.Combine(outDir, f + ".html")));
                Assert.True(File.Exists(Path.Combine(outDir, f + ".md")));
            }
            string proof = File.ReadAllText(Path.Combine(outDir, "IN-ProofCheck-IIT-Package.md"));
            Assert.Contains("T1=0.67s", proof);
            // the default dual system takes the wall formula: 0.09 × 9.6 / √20
            Assert.Contains("X-Dir: Ta=0.193s", proof);
        }

        [Fact]
        public void AutoModelHandsItsValuesOnThroughPeriodScaleAndTall()
        {
            var r = Run(new IControl[] { new InAutoModel(), new InPeriodControl(), new InSeismicScale(), new InTallBuilding() }, "");
            Assert.True(r[0].IsOk, r[0].Message);
            Assert.Equal(27, N(r[0], "inUlsCombos")); Assert.Equal(9.6, N(r[0], "inHeightM"));
            // the modal periods: X from mode 1, Y from mode 5; Ta = 0.075 x 9.6^0.75
            Assert.Equal(0.667, N(r[1], "inTModalX")); Assert.Equal(0.161, N(r[1], "inTModalY")); Assert.Equal(0.409, N(r[1], "inTaX"));
            // the static base shear of InPeriodControl is InSeismicScale's target
            Assert.Equal(N(r[1], "inVbStaticX"), N(r[2], "inVbarX"));
            // mode 2 of the example is torsional: the tall-building audit fails on it
            Assert.False(r[3].IsOk);
            Assert.Equal(1.0, N(r[3], "inTallTorsionPeriodRatio"));
            Assert.Equal("FAIL", Row(r[3], "Mode 1 & Mode 2 Translational")[3]);
        }

        [Fact]
        public void TallBuildingReadsWhatAutoModelWrote()
        {
            // modifiers written into the model and R handed on as a value
            var r = Run(new IControl[] { new InAutoModel(), new InTallBuilding() }, "",
                "StiffnessMode=IS 16700 Tall Serviceability", "SfrsType=OMRF (R = 3.0)");
            Assert.Equal(3.0, N(r[0], "inResponseReductionR"));
            Assert.Equal("Detected: IS 16700 Serviceability Model", Row(r[1], "Dual Stiffness Modifiers Audit")[2]);
            Assert.Equal(new[] { "0.70", "0.90", "0.90" }, new[] { "Beams", "Columns", "Shear Walls" }.Select(e => Row(r[1], e)[2]));
            Assert.Contains("(R = 3.0)", Row(r[1], "P-Delta Stability Index (theta)")[2]);
            // the model as saved carries no object modifiers
            var alone = Run(new IControl[] { new InTallBuilding() }, "");
            Assert.Equal("1.00", Row(alone[0], "Beams")[2]);
            Assert.Equal("WARNING", Row(alone[0], "Dual Stiffness Modifiers Audit")[3]);
        }

        [Fact]
        public void ColumnShearFailsOnHoopSpacing()
        {
            // 100 mm hoops exceed 6 x 16 mm = 96 mm; with 20 mm bars the limit is 100 mm
            var fail = Run(new IControl[] { new InColumnShear() }, "")[0];
            Assert.Equal("fail", V(fail, "Status")); Assert.Equal(27, N(fail, "inColShearFail"));
            Assert.Contains("FAIL: s=100 > 96mm", Row(fail, "Story1")[8]);
            var pass = Run(new IControl[] { new InColumnShear() }, "", "MinLongBarDiaMm=20")[0];
            Assert.Equal("pass", V(pass, "Status")); Assert.Equal(0, N(pass, "inColShearFail"));
        }

        [Fact]
        public void HarmlessInputErrors()
        {
            // an out-of-range depth ratio falls back to 0.90, reversed bar bounds are swapped
            var d = Run(new IControl[] { new InBeamRebar(), new InRebarLayout() }, "");
            var e = Run(new IControl[] { new InBeamRebar(), new InRebarLayout() }, "", "EffectiveDepthRatio=1.5", "MinBarDiaMm=25", "MaxBarDiaMm=12");
            Assert.Equal(N(d[0], "inMaxBeamRho"), N(e[0], "inMaxBeamRho"));
            Assert.Equal(d[1].Message, e[1].Message);
            // an unlocked model shows no results: the design and force checks say what to run first
            var session = EtabsSession.Open(ModelDir.Model);
            session.SapModel.SetModelIsLocked(false);
            var u = Run(session, new IControl[] { new InPmmRatio(), new InBeamRebar(), new InTorsion(), new InColumnShear() }, "");
            Assert.All(u, x => Assert.False(x.IsOk));
            Assert.StartsWith("Concrete Column Design Summary table not found or empty.", u[0].Message);
            Assert.StartsWith("Concrete Beam Design Summary table not found or empty.", u[1].Message);
            Assert.StartsWith("ETABS 'Element Forces - Beams' table not found or empty.", u[2].Message);
            Assert.StartsWith("Column shear check failed: Column force table could not be read", u[3].Message);
        }
    }
}
