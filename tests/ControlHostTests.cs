/*
 * Tests of the command-line host and of how controls share data. Host.Main takes a model folder,
 * control names, an optional "--out" folder and key=value settings, and returns an exit code.
 * Host.Run takes an open session and control objects and returns one ControlResult per control, in
 * order. The results feed one another: values a control sets are inputs to the controls run after
 * it, while settings reach every control. Tests that edit tables work on a copy from
 * ModelDir.CopyModel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Etabs.Sdk;
using Xunit;
using Host = Etabs.Sdk.Host.Program;

namespace Tests
{
    public class ControlHostTests
    {
        [Fact]
        public void HostRunsAControlOnTheExample()
        {
            string outDir = ModelDir.Scratch("host-fnd");
            // Arguments in order: the model folder, the control to run, the output folder for its
            // files, and one setting; 0 means the run succeeded.
            int rc = Host.Main(new[] { ModelDir.Model, "InFoundationDesign", "--out", outDir, "SbcKpa=200" });
            Assert.Equal(0, rc);
            // the footing schedule handed on to SAFE holds the example's ten base joints
            string json = File.ReadAllText(Path.Combine(outDir, "safe-in-handoff.json"));
            // Splitting on the quoted key gives one more piece than it has occurrences, so Length
            // - 1 counts the joints.
            Assert.Equal(10, json.Split("\"joint\"").Length - 1);
            Assert.Contains("\"joint\": \"5\", \"x_m\": 5.000, \"y_m\": 5.000", json);

            // without a service combination the service load is Dead + Live (324.9 + 45.4 kN at joint 1)
            var model = ModelDir.CopyModel("host-fnd-nosls");
            var reactions = Path.Combine(model, "tables", "Joint_Reactions.csv");
            // Rewrites the copy's reactions table without any line holding the SERV1 combination's
            // name as a field, so the control finds no service combination.
            File.WriteAllLines(reactions, File.ReadAllLines(reactions).Where(l => !l.Contains(",SERV1,")));
            Assert.Equal(0, Host.Main(new[] { model, "InFoundationDesign", "--out", outDir, "SbcKpa=200" }));
            // Single also checks that joint 1 appears exactly once in the schedule.
            string support1 = File.ReadAllLines(Path.Combine(outDir, "safe-in-handoff.json")).Single(l => l.Contains("\"joint\": \"1\","));
            Assert.Contains("\"pSls_kN\": 370.4,", support1);
        }

        [Fact]
        public void HostExitCodes()
        {
            // a failed check gives 1, an unknown control or no control a usage error 2
            Assert.Equal(1, Host.Main(new[] { ModelDir.Model, "InRetainingWall" }));
            // a wall stable in sliding, overturning, bearing and shear whose stem needs more steel than T16@100
            Assert.Equal(1, Host.Main(new[] { ModelDir.Model, "InRetainingWall", "RetainedHeightM=6.5", "PhiDeg=42", "SbcKpa=300", "StemThicknessMm=500" }));
            // Both an unknown control name and no control name at all end in the usage code 2
            // before any check runs.
            Assert.Equal(2, Host.Main(new[] { ModelDir.Model, "InNoSuchControl" }));
            Assert.Equal(2, Host.Main(new[] { ModelDir.Model }));
        }

        [Fact]
        public void ShearWallChecksThePiersOfTheExample()
        {
            // Empty output folder, no settings, and TextWriter.Null to discard the log; [0] is the
            // result of the only control.
            var r = Host.Run(EtabsSession.Open(ModelDir.Model), new IControl[] { new InShearWall() }, ModelDir.Model, "", null, TextWriter.Null)[0];
            Assert.True(r.IsOk, r.Message);
            var v = r.Values.ToDictionary(x => x.Key, x => x.Value);
            Assert.Equal(3, Convert.ToInt32(v["inWallPierCount"]));
            Assert.Equal(0, Convert.ToInt32(v["inWallPierFail"]));
        }

        class Producer : IControl
        {
            public ControlResult Run(ControlContext ctx)
            {
                var r = ControlResult.Ok("set");
                r.Set("inHeightM", 9.6);
                r.Set("inPass", true);
                r.Set("inZone", "ZoneIII");
                return r;
            }
        }

        class Reader : IControl
        {
            public ControlResult Run(ControlContext ctx)
            {
                // The message packs six probes: inHeightM as a number, whether inPass comes back
                // as a bool, inZone as text, whether inMissing exists, inZone read as a number (it
                // is text, so the -1 default), and the setting FckMpa.
                var r = ControlResult.Ok(string.Join(";", ctx.InputNumber("inHeightM", 0), ctx.Input("inPass") is bool,
                    ctx.InputText("inZone", ""), ctx.HasInput("inMissing"), ctx.InputNumber("inZone", -1), ctx.GetNumber("FckMpa", 0)));
                // A Reader run later sees this 12 in place of the Producer's 9.6, as results[3]
                // shows.
                r.Set("inHeightM", 12.0);
                return r;
            }
        }

        [Fact]
        public void InputsPassFromOneControlToTheNext()
        {
            var session = EtabsSession.Open(ModelDir.Model);
            var settings = new Dictionary<string, string> { { "FckMpa", "25" } };
            var results = Host.Run(session, new IControl[] { new Reader(), new Producer(), new Reader(), new Reader() },
                ModelDir.Model, "", settings, TextWriter.Null);
            // the first control sees no inputs; later ones see the values set before them, the last
            // value set under a key winning; every one sees the settings
            Assert.Equal("0;False;;False;-1;25", results[0].Message);
            // results[1] is the Producer, so this Reader sees all three of its values.
            Assert.Equal("9.6;True;ZoneIII;False;-1;25", results[2].Message);
            Assert.Equal("12;True;ZoneIII;False;-1;25", results[3].Message);
        }

        [Fact]
        public void SettingsFallBackToTheControlsDefault()
        {
            var ctx = new ControlContext(null, "", "", new Dictionary<string, string>
            {
                { "FckMpa", "M30" }, { "SbcKpa", " 180 " }, { "PhiDeg", "" }, { "ProjectName", "" },
                { "IsLiquefiable", "yes" }, { "EndBearingOnRock", "maybe" }
            }, null);
            Assert.Equal(30.0, ctx.GetNumber("FckMpa", 30.0));      // text that is not a number
            Assert.Equal(180.0, ctx.GetNumber("sbckpa", 200.0));    // keys ignore case
            Assert.Equal(30.0, ctx.GetNumber("PhiDeg", 30.0));      // blank
            Assert.Equal(4.0, ctx.GetNumber("RetainedHeightM", 4.0)); // not given
            Assert.Equal("", ctx.GetText("ProjectName", "Project"));  // given blank stays blank
            Assert.Equal("Project", ctx.GetText("CityName", "Project"));
            Assert.True(ctx.GetBool("IsLiquefiable", false));
            // "maybe" is neither true nor false, so the default is returned; the next line, with
            // the opposite default, shows it.
            Assert.True(ctx.GetBool("EndBearingOnRock", true));
            Assert.False(ctx.GetBool("EndBearingOnRock", false));
        }

        [Fact]
        public void AMissingTableFailsTheReadAndTheControlSaysSo()
        {
            var session = EtabsSession.Open(ModelDir.Model);
            // Reading a table through the session throws rather than returning an empty table.
            Assert.Throws<InvalidOperationException>(() => session.GetTable("Concrete Joint Design Summary - Indian IS 456-2000"));

            string model = ModelDir.CopyModel("no-joints");
            File.Delete(Path.Combine(model, "tables", "Concrete_Joint_Design_Summary___IS_456_2000.csv"));
            // The control turns the missing table into a failed result instead of letting the
            // exception out of Host.Run.
            var r = Host.Run(EtabsSession.Open(model), new IControl[] { new InScwb() }, model, "", null, TextWriter.Null)[0];
            Assert.False(r.IsOk);
            Assert.StartsWith("Concrete Joint Design Summary table not found or empty.", r.Message);
        }
    }
}
