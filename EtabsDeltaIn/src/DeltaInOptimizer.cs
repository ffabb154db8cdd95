/*
 * Sizes the main concrete members of a building for lower material cost while keeping a set of
 * design checks passing. Optimize first gets a baseline design, either from exported model tables
 * or from defaults built from the pack values. It then runs a greedy search over the fixed size
 * grids, scoring each candidate with EvaluateState. EvaluateState turns one design state into
 * quantities, cost, a period and drift estimate, and pass or fail results for one representative
 * column, beam, joint, wall and footing. The best passing state is compared member by member with
 * the baseline, and WriteOutputs saves the result as CSV and JSON files. Loading a bundle can
 * overwrite pack.InHeightM, and every later evaluation of that pack uses the new value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using EtabsSolver;
using Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Stateless helper with no instance data; the only shared data are the static size grids,
    /// which the search only reads.
    /// </summary>
    public static class DeltaInOptimizer
    {
        /// <summary>
        /// Candidate column sizes in mm, in ascending order. The search makes columns square, so
        /// each value sets both width and depth. SnapTo needs at least one entry.
        /// </summary>
        public static readonly double[] ColumnSizesMm = new[] { 300.0, 350, 400, 450, 500, 550, 600, 650, 700, 750, 800, 900 };
        /// <summary>
        /// Beam sections as (width, depth) pairs in mm. The search limits candidates by depth
        /// (Item2) only.
        /// </summary>
        public static readonly Tuple<double, double>[] BeamSizesMm = new[]
        {
            Tuple.Create(230.0, 450.0), Tuple.Create(230.0, 500.0), Tuple.Create(250.0, 500.0),
            Tuple.Create(300.0, 500.0), Tuple.Create(300.0, 550.0), Tuple.Create(300.0, 600.0),
            Tuple.Create(350.0, 600.0), Tuple.Create(350.0, 650.0), Tuple.Create(400.0, 650.0),
            Tuple.Create(400.0, 700.0), Tuple.Create(450.0, 750.0)
        };
        /// <summary>
        /// Wall thicknesses in mm, used both for snapping bundle walls and as the wall search grid.
        /// </summary>
        public static readonly double[] WallThicknessesMm = new[] { 200.0, 250, 300, 350, 400, 450, 500 };
        /// <summary>
        /// Side lengths in metres of square footings; the same value is used for footing length and
        /// width.
        /// </summary>
        public static readonly double[] FootingSizesM = new[] { 2.4, 2.6, 2.8, 3.0, 3.2, 3.4, 3.6, 3.8, 4.0 };
        /// <summary>
        /// Footing thicknesses in mm. They are combined with every allowed footing size during the
        /// search.
        /// </summary>
        public static readonly double[] FootingThicknessesMm = new[] { 450.0, 500, 550, 600, 650, 700, 750, 800 };
        public static readonly double[] ConcreteGradesMpa = new[] { 20.0, 25, 30, 35, 40, 45, 50, 55, 60 };

        /// <summary>
        /// Starts from CreateDefaultBaseline and overwrites fields with averages read from the
        /// model. sourceMode becomes "Bundle" only once at least one frame is read. The pack is
        /// changed in place when a taller story elevation is found.
        /// </summary>
        public static InDesignState LoadBaselineFromBundleOrDefault(string bundleDir, InPackValues pack, out string sourceMode)
        {
            var baseline = CreateDefaultBaseline(pack);
            sourceMode = "Standalone";

            // With no usable directory, the default baseline is returned and sourceMode stays
            // "Standalone".
            if (string.IsNullOrWhiteSpace(bundleDir) || !Directory.Exists(bundleDir))
                return baseline;

            // A "tables" subfolder is used when it exists; otherwise the CSV files are looked for
            // directly in bundleDir.
            string tables = Directory.Exists(Path.Combine(bundleDir, "tables"))
                ? Path.Combine(bundleDir, "tables")
                : bundleDir;
            // Reading is attempted if either one of the two table files is present; both are not
            // needed.
            if (!File.Exists(Path.Combine(tables, "Story_Definitions.csv")) &&
                !File.Exists(Path.Combine(tables, "Frame_Assignments___Section_Properties.csv")))
                return baseline;

            try
            {
                // Any exception resets sourceMode to "Standalone". Baseline and pack fields
                // assigned before the throw stay as they were set.
                var model = ModelReader.Read(tables);
                if (model != null && model.Frames.Count > 0)
                {
                    sourceMode = "Bundle";
                    // The highest story elevation is taken as the building height. It replaces the
                    // pack height only when it exceeds 3.0 m, so a single low level never shrinks
                    // the height.
                    double storyH = model.Stories.Count > 0 ? model.Stories.Max(s => s.Elev) : pack.InHeightM;
                    if (storyH > 3.0) pack.InHeightM = storyH;

                    // Only concrete members are used: steel sections, and frames with no section,
                    // are left out of the averages. Beams also exclude braces and links.
                    var cols = model.Frames.Where(f => f.IsColumn && f.Sec != null && !f.Sec.IsSteel).ToList();
                    var beams = model.Frames.Where(f => !f.IsColumn && !f.IsBrace && !f.IsLink && f.Sec != null && !f.Sec.IsSteel).ToList();
                    var walls = model.Areas.Where(a => string.Equals(a.Kind, "Wall", StringComparison.OrdinalIgnoreCase) && a.Prop != null).ToList();

                    if (cols.Count > 0)
                    {
                        baseline.ColumnCount = cols.Count;
                        // The average column length is floored at 2.8 m.
                        baseline.AvgColumnHeightM = Math.Max(2.8, cols.Average(c => c.Length));
                        // Section sizes are in metres, so they are multiplied by 1000 before
                        // snapping. Example: an average width of 0.52 m gives 520 mm, which snaps
                        // to 500 (error 20) rather than 550 (error 30).
                        baseline.ColWidthMm = SnapTo(cols.Average(c => c.Sec.Width) * 1000.0, ColumnSizesMm);
                        baseline.ColDepthMm = SnapTo(cols.Average(c => c.Sec.Depth) * 1000.0, ColumnSizesMm);
                        // Columns per level, estimated as column count over story records minus
                        // one (integer division), with a minimum of 4. Example: 60 columns and 6
                        // story records give 60 / 5 = 12 footings. With no columns, the default of
                        // 12 is kept.
                        baseline.FootingCount = Math.Max(4, cols.Count / Math.Max(1, model.Stories.Count - 1));
                    }
                    if (beams.Count > 0)
                    {
                        baseline.BeamCount = beams.Count;
                        baseline.AvgBeamLengthM = Math.Max(3.0, beams.Average(b => b.Length));
                        double bw = beams.Average(b => b.Sec.Width) * 1000.0;
                        double bd = beams.Average(b => b.Sec.Depth) * 1000.0;
                        // Beam sizes are rounded rather than snapped to the grid: width to the
                        // nearest 25 mm with a minimum of 230, depth to the nearest 50 mm with a
                        // minimum of 450. Example: 0.31 m x 0.52 m becomes 300 x 500.
                        baseline.BeamWidthMm = Math.Max(230.0, Math.Round(bw / 25.0) * 25.0);
                        baseline.BeamDepthMm = Math.Max(450.0, Math.Round(bd / 50.0) * 50.0);
                    }
                    if (walls.Count > 0)
                    {
                        baseline.WallCount = walls.Count;
                        baseline.WallThicknessMm = SnapTo(walls.Average(w => w.Prop.Thickness) * 1000.0, WallThicknessesMm);
                        // Wall height uses the pack height, which may have just been raised from
                        // the story elevations above.
                        baseline.TotalWallHeightM = pack.InHeightM;
                    }

                    // Built-up area is estimated rather than read. Plan area is 30 m² per footing,
                    // at least 150 m², times the story count, then converted to ft². Example: 12
                    // footings and 5 stories give 360 × 5 × 10.7639 ≈ 19375 ft². The result is
                    // floored at 2000.
                    int stories = Math.Max(1, model.Stories.Count - 1);
                    double floorAreaM2 = Math.Max(150.0, baseline.FootingCount * 30.0);
                    baseline.BuiltUpAreaSqFt = Math.Max(2000.0, floorAreaM2 * stories * 10.7639);
                }
            }
            catch
            {
                sourceMode = "Standalone";
            }

            return baseline;
        }

        /// <summary>
        /// Builds a typical design from the pack alone. Member counts scale with the story count,
        /// and the section sizes are fixed starting values.
        /// </summary>
        public static InDesignState CreateDefaultBaseline(InPackValues pack)
        {
            // A non-positive height falls back to 24 m. Stories are height / 3 rounded with
            // Math.Round's default to-even mode, with a minimum of 2. Example: 24 m gives 8
            // stories, 96 columns, 160 beams, 16 walls and a 3.0 m column height.
            double h = pack.InHeightM > 0 ? pack.InHeightM : 24.0;
            int stories = Math.Max(2, (int)Math.Round(h / 3.0));
            // The concrete grade is the larger of the exposure minimum and the pack's effective
            // grade. For seismic zone values of 4 and above, the minimum is raised to at least 25
            // MPa first.
            int minFck = InConcrete.MinGradeForExposure(pack.ExposureClass);
            if ((int)pack.SeismicZone >= 4 && minFck < 25) minFck = 25;
            double fck = Math.Max(minFck, pack.EffectiveFckMpa);

            // Pack areas of 500 ft² or less are treated as missing and replaced with 4000 ft² per
            // story.
            double area = pack.InBuiltUpAreaSqFt > 500 ? pack.InBuiltUpAreaSqFt : stories * 4000.0;
            return new InDesignState
            {
                ColWidthMm = 650,
                ColDepthMm = 650,
                ColBarCount = 12,
                ColBarDiaMm = 20,
                BeamWidthMm = 350,
                BeamDepthMm = 650,
                BeamTopBars = 5,
                BeamBotBars = 4,
                BeamBarDiaMm = 20,
                WallThicknessMm = 350,
                WallLengthMm = 4500,
                FootingSizeM = 3.6,
                FootingThickMm = 700,
                FckMpa = fck,
                FyMpa = pack.EffectiveFyMpa,
                SteelGrade = InPackValues.NormalizeSteelGrade(pack.InSteelGrade),
                ColumnCount = 12 * stories,
                AvgColumnHeightM = h / stories,
                BeamCount = 20 * stories,
                AvgBeamLengthM = 5.5,
                WallCount = 2 * stories,
                TotalWallHeightM = h,
                FootingCount = 12,
                BuiltUpAreaSqFt = area
            };
        }

        /// <summary>
        /// Scores one state against a reference state. It computes quantities and a stiffness
        /// ratio, scales the period and base shear, builds fixed member demands multiplied by mass
        /// and shear factors, runs the checks and prices the result. Passing the reference itself
        /// as st gives the baseline evaluation.
        /// </summary>
        public static InDesignEvaluation EvaluateState(InDesignState st, InDesignState refBaseline, InPackValues pack, InCostRates rates)
        {
            double barColKgM = InRebar.UnitWeightKgPerM(st.ColBarDiaMm);
            double barBeamKgM = InRebar.UnitWeightKgPerM(st.BeamBarDiaMm);

            // Gross concrete volumes in m³ from mm section sizes. Walls always count as two walls
            // of the state's length when WallCount is positive, whatever the count.
            double colVol = st.ColumnCount * (st.ColWidthMm / 1000.0) * (st.ColDepthMm / 1000.0) * st.AvgColumnHeightM;
            double beamVol = st.BeamCount * (st.BeamWidthMm / 1000.0) * (st.BeamDepthMm / 1000.0) * st.AvgBeamLengthM;
            double wallVol = (st.WallCount > 0 ? 2 : 0) * (st.WallLengthMm / 1000.0) * (st.WallThicknessMm / 1000.0) * st.TotalWallHeightM;

            // Rebar mass in tonnes: count × bars × kg/m × length, multiplied by 1.25 for columns
            // and 1.22 for beams, divided by 1000.
            double colRebar = st.ColumnCount * st.ColBarCount * barColKgM * st.AvgColumnHeightM * 1.25 / 1000.0;
            double beamRebar = st.BeamCount * (st.BeamTopBars + st.BeamBotBars) * barBeamKgM * st.AvgBeamLengthM * 1.22 / 1000.0;
            // Wall steel is taken as 1.1% of wall volume at 7.85 t/m³.
            double wallRebar = wallVol * 0.011 * 7.85;

            // Stiffness enters only as the ratio refK / kOpt, so the units of StiffnessProxy
            // cancel. Every use guards the divisor with 1e-6.
            double refK = StiffnessProxy(refBaseline);
            double kOpt = StiffnessProxy(st);
            double superstructureVol = colVol + beamVol + wallVol;
            double refVol = SuperstructureVolumeM3(refBaseline);
            // Only the concrete added or removed relative to the reference changes the seismic
            // weight. The weight is floored at 5000 kN.
            double extraConcreteM3 = superstructureVol - refVol;
            double weightKn = pack.InWeightKn + extraConcreteM3 * InConcrete.DensityKnPerM3;
            if (weightKn < 5000.0) weightKn = 5000.0;

            double baseTa = InSeismic.EmpiricalPeriodTa(pack.InHeightM, pack.InBaseDimM, pack.PeriodFormula);
            // The period grows as the square root of the mass ratio times the flexibility ratio.
            // Example: unchanged weight and a stiffness 1/1.21 of the reference gives 1.1 × the
            // base 1.10·Ta.
            double periodSec = baseTa * 1.10 * Math.Sqrt((weightKn / Math.Max(1.0, pack.InWeightKn)) * (refK / Math.Max(1e-6, kOpt)));

            var seismic = SeismicIs1893.Evaluate(pack, periodSec, weightKn, 1.14);
            // The reference run uses the unmodified weight and period, so shearFactor is the
            // candidate's base shear relative to the reference. For the reference state itself it
            // is 1 when the pack weight is at least 5000 kN.
            var seismicRef = SeismicIs1893.Evaluate(pack, baseTa * 1.10, pack.InWeightKn, 1.14);
            double shearFactor = seismic.BaseShearKn / Math.Max(1.0, seismicRef.BaseShearKn);
            // Drift is a fixed 0.0022 ratio scaled by shear and flexibility relative to the
            // reference, and it passes when it is at or below the code limit.
            double maxDrift = 0.0022 * shearFactor * (refK / Math.Max(1e-6, kOpt));
            bool driftPass = maxDrift <= seismic.DriftLimitRatio;

            // The mass factor scales gravity and axial demands, while shearFactor scales the
            // seismic moments and shears.
            double mf = weightKn / Math.Max(1.0, pack.InWeightKn);

            int coverCol = InConcrete.NominalCoverMm(pack.ExposureClass, InMemberType.Column);
            int coverBeam = InConcrete.NominalCoverMm(pack.ExposureClass, InMemberType.Beam);

            // One representative column carries fixed demands. Its clear height is the story
            // height minus the beam depth, with a minimum of 2400 mm. Example: 3.0 m with a 650 mm
            // beam gives 2350, which is raised to 2400.
            var col = new InColumnCheckInput
            {
                Name = "C-GOV",
                WidthMm = st.ColWidthMm,
                DepthMm = st.ColDepthMm,
                ClearHeightMm = Math.Max(2400, (st.AvgColumnHeightM - st.BeamDepthMm / 1000.0) * 1000.0),
                FckMpa = st.FckMpa,
                FyMpa = st.FyMpa,
                BarDiaMm = st.ColBarDiaMm,
                BarCount = st.ColBarCount,
                CoverMm = coverCol,
                PuKn = 1850.0 * mf,
                MuxKnm = 160.0 * shearFactor,
                MuyKnm = 105.0 * shearFactor,
                VuElasticKn = 135.0 * shearFactor,
                IsDuctile = seismic.DuctileDetailingMandatory
            };
            double colMcKnm;
            // colMcKnm comes from the column check and feeds the joint moment comparison below, so
            // this check must run before CheckScwb.
            var colCheck = DeltaInChecks.CheckColumn(col, out colMcKnm);

            // The beam's clear span is the average length minus one column depth, with a minimum
            // of 3000 mm. Shear demand uses the larger of the mass and shear factors.
            var beam = new InBeamCheckInput
            {
                Name = "B-GOV",
                WidthMm = st.BeamWidthMm,
                DepthMm = st.BeamDepthMm,
                ClearSpanMm = Math.Max(3000.0, st.AvgBeamLengthM * 1000.0 - st.ColDepthMm),
                FckMpa = st.FckMpa,
                FyMpa = st.FyMpa,
                BarDiaMm = st.BeamBarDiaMm,
                TopBarCount = st.BeamTopBars,
                BotBarCount = st.BeamBotBars,
                CoverMm = coverBeam,
                MuKnm = 215.0 * shearFactor,
                VuKn = 165.0 * Math.Max(mf, shearFactor),
                IsDuctile = seismic.DuctileDetailingMandatory
            };
            double mProvNeg, mProvPos;
            var beamCheck = DeltaInChecks.CheckBeam(beam, out mProvNeg, out mProvPos);
            // Passes twice the column moment capacity against the sum of the beam's hogging and
            // sagging capacities from CheckBeam.
            var scwb = DeltaInChecks.CheckScwb("J-INT", 2.0 * colMcKnm, mProvNeg + mProvPos);

            var joint = new InJointCheckInput
            {
                Name = "J-INT",
                ColWidthMm = st.ColWidthMm,
                ColDepthMm = st.ColDepthMm,
                FckMpa = st.FckMpa,
                FyMpa = st.FyMpa,
                AsTopBeamMm2 = st.BeamTopBars * InRebar.AreaMm2(st.BeamBarDiaMm),
                AsBotBeamMm2 = st.BeamBotBars * InRebar.AreaMm2(st.BeamBarDiaMm),
                VcolKn = 175.0 * shearFactor,
                ConfinedFaces = 4
            };
            var jt = DeltaInChecks.CheckJointShear(joint);
            var jc = DeltaInChecks.CheckColumnCapacityShear(col, mProvNeg + mProvPos, 201.06, 100.0);

            // Wall concrete is never taken below 30 MPa here, even when the state's grade is
            // lower. Boundary confinement is always assumed present.
            var sh = new InShearWallCheckInput
            {
                Name = "SW-CORE",
                LengthMm = st.WallLengthMm,
                ThicknessMm = st.WallThicknessMm,
                TotalHeightMm = st.TotalWallHeightM * 1000.0,
                FckMpa = Math.Max(30.0, st.FckMpa),
                FyMpa = st.FyMpa,
                PuKn = 4100.0 * mf,
                MuKnm = 11000.0 * shearFactor,
                VuKn = 1150.0 * shearFactor,
                HorizontalRho = 0.003,
                VerticalRho = 0.0035,
                HasBoundaryConfinement = true
            };
            var wc = DeltaInChecks.CheckShearWall(sh);
            var wb = DeltaInChecks.CheckWallBoundaryElement(sh);

            // Both values passed to the tall-building check grow with the stiffness loss relative
            // to the reference.
            var i16 = DeltaInChecks.CheckTallBuildingIs16700("BLDG", seismic.HeightM,
                0.060 * (refK / Math.Max(1e-6, kOpt)), 0.0014 * (refK / Math.Max(1e-6, kOpt)));

            // The footing grade depends only on exposure, with a minimum of 25 MPa, and not on the
            // state's FckMpa.
            var foundIn = new InFoundationInput
            {
                Name = "F-TYP",
                LengthM = st.FootingSizeM,
                WidthM = st.FootingSizeM,
                ThicknessMm = st.FootingThickMm,
                ColWidthMm = st.ColWidthMm,
                ColDepthMm = st.ColDepthMm,
                FckMpa = Math.Max(25.0, InConcrete.MinGradeForExposure(pack.ExposureClass)),
                FyMpa = st.FyMpa,
                Exposure = pack.ExposureClass,
                SoilType = pack.SoilType,
                PuGravityKn = 2050.0 * mf,
                PsServiceKn = 1380.0 * mf,
                PsSeismicKn = 1520.0 * mf,
                MsSeismicKnm = 310.0 * shearFactor
            };
            // Returns quantities for one footing; they are multiplied by FootingCount in the
            // totals below.
            var foundation = DeltaInFoundation.Evaluate(foundIn, rates.ConcreteInrPerM3, rates.RebarInrPerTonne);

            var checks = new List<InCheckResult> { colCheck, beamCheck, scwb, jt, jc, wc, wb, i16 };

            // Totals include the concrete and rebar of every footing. Cost is simply quantity
            // times the two unit rates.
            double totalConcreteM3 = colVol + beamVol + wallVol + foundation.ConcreteVolumeM3 * st.FootingCount;
            double totalRebarTonnes = colRebar + beamRebar + wallRebar + foundation.RebarMassTonnes * st.FootingCount;
            double costInr = totalConcreteM3 * rates.ConcreteInrPerM3 + totalRebarTonnes * rates.RebarInrPerTonne;

            // The area is floored at 1000 ft² so that the intensities stay bounded.
            double area = Math.Max(1000.0, st.BuiltUpAreaSqFt);
            double steelIntensity = totalRebarTonnes * 1000.0 / area;
            double concreteIntensity = totalConcreteM3 / area;

            // The governing D/C ratio also counts drift utilization, meaning drift divided by the
            // drift limit.
            double maxDc = Math.Max(checks.Max(c => c.DcRatio), Math.Max(foundation.MaxDc, maxDrift / Math.Max(1e-6, seismic.DriftLimitRatio)));
            // A state passes only if all eight member checks, the foundation and drift pass.
            bool allPass = checks.All(c => c.Passed) && foundation.Passed && driftPass;

            var mods = DeltaInChecks.EffectiveStiffnessModifiers(seismic.IsTallBuilding, false);
            return new InDesignEvaluation
            {
                State = st,
                Seismic = seismic,
                Checks = checks,
                Foundation = foundation,
                StiffnessModifiers = mods,
                PeriodSec = periodSec,
                MaxDriftRatio = maxDrift,
                DriftPassed = driftPass,
                AllChecksPassed = allPass,
                MaxDcRatio = maxDc,
                ConcreteVolumeM3 = totalConcreteM3,
                RebarMassTonnes = totalRebarTonnes,
                TotalCostInr = costInr,
                SteelIntensityKgPerSqFt = steelIntensity,
                ConcreteIntensityM3PerSqFt = concreteIntensity
            };
        }

        /// <summary>
        /// Uses the same volume formulas as EvaluateState. The two must stay identical, or the
        /// reference state would show non-zero extra concrete and a changed weight.
        /// </summary>
        private static double SuperstructureVolumeM3(InDesignState st)
        {
            double colVol = st.ColumnCount * (st.ColWidthMm / 1000.0) * (st.ColDepthMm / 1000.0) * st.AvgColumnHeightM;
            double beamVol = st.BeamCount * (st.BeamWidthMm / 1000.0) * (st.BeamDepthMm / 1000.0) * st.AvgBeamLengthM;
            double wallVol = (st.WallCount > 0 ? 2 : 0) * (st.WallLengthMm / 1000.0) * (st.WallThicknessMm / 1000.0) * st.TotalWallHeightM;
            return colVol + beamVol + wallVol;
        }

        /// <summary>
        /// Relative lateral stiffness: the ratio of concrete modulus to that of 30 MPa concrete,
        /// times a weighted sum of gross inertias b·d³/12 in mm⁴. Walls get a small weight because
        /// their length is cubed. Example: a 650 mm square column has I ≈ 1.49e10 mm⁴.
        /// </summary>
        private static double StiffnessProxy(InDesignState st)
        {
            double ecRefMpa = InConcrete.EcMpa(30.0);
            double ecRatio = InConcrete.EcMpa(st.FckMpa) / ecRefMpa;
            double iCol = st.ColWidthMm * Math.Pow(st.ColDepthMm, 3) / 12.0;
            double iBeam = st.BeamWidthMm * Math.Pow(st.BeamDepthMm, 3) / 12.0;
            double iWall = st.WallThicknessMm * Math.Pow(st.WallLengthMm, 3) / 12.0;
            return ecRatio * (0.45 * iCol + 0.35 * iBeam + 0.0008 * iWall);
        }

        /// <summary>
        /// Returns the grid value nearest to val. Because the comparison is strict, ties keep the
        /// earlier entry: 525 between 500 and 550 gives 500. An empty grid throws.
        /// </summary>
        private static double SnapTo(double val, double[] grid)
        {
            double best = grid[0];
            double bestErr = Math.Abs(val - best);
            for (int i = 1; i < grid.Length; i++)
            {
                double e = Math.Abs(val - grid[i]);
                if (e < bestErr) { bestErr = e; best = grid[i]; }
            }
            return best;
        }

        /// <summary>
        /// Greedy coordinate search. Each pass sweeps columns, beams, walls and footings, and each
        /// candidate changes one group on top of the current best state. At most three passes run,
        /// stopping early when a pass accepts nothing.
        /// </summary>
        public static InOptimizationResult Optimize(string bundleDir, InPackValues pack, InCostRates rates)
        {
            var baseline = LoadBaselineFromBundleOrDefault(bundleDir, pack, out string sourceMode);
            var evalBaseline = EvaluateState(baseline, baseline, pack, rates);

            var best = evalBaseline;
            var pool = new List<InDesignEvaluation>();
            // The pool only ever holds passing evaluations. A failing baseline is still the
            // starting best until some candidate passes.
            if (evalBaseline.AllChecksPassed) pool.Add(evalBaseline);

            int evaluated = 1;
            // Candidates start from a copy of the accepted state, so improvements in one group
            // carry into the next group's trials.
            InDesignState work = baseline.Clone();

            for (int pass = 0; pass < 3; pass++)
            {
                bool improved = false;

                foreach (double cw in ColumnSizesMm)
                {
                    // Size caps are set relative to the baseline, not the current state: columns
                    // at most 100 mm wider than the baseline.
                    if (cw > baseline.ColWidthMm + 100) continue;
                    foreach (int bars in new[] { 8, 10, 12 })
                    {
                        var cand = work.Clone();
                        cand.ColWidthMm = cw;
                        cand.ColDepthMm = cw;
                        cand.ColBarCount = bars;
                        var ev = EvaluateState(cand, baseline, pack, rates);
                        evaluated++;
                        if (ev.AllChecksPassed)
                        {
                            pool.Add(ev);
                            // A passing candidate is accepted if the current best fails, or if it
                            // is cheaper by more than 10 INR. This margin stops tiny cost
                            // differences from counting as an improvement.
                            if (!best.AllChecksPassed || ev.TotalCostInr < best.TotalCostInr - 10.0)
                            {
                                best = ev;
                                work = cand.Clone();
                                improved = true;
                            }
                        }
                    }
                }

                foreach (var bw in BeamSizesMm)
                {
                    // Beams at most 50 mm deeper than the baseline depth are allowed, with any
                    // width.
                    if (bw.Item2 > baseline.BeamDepthMm + 50) continue;
                    foreach (int tops in new[] { 3, 4, 5 })
                    {
                        var cand = work.Clone();
                        cand.BeamWidthMm = bw.Item1;
                        cand.BeamDepthMm = bw.Item2;
                        cand.BeamTopBars = tops;
                        // Bottom bars are one fewer than top bars, with a minimum of 2: 3, 4 and 5
                        // top bars give 2, 3 and 4.
                        cand.BeamBotBars = Math.Max(2, tops - 1);
                        var ev = EvaluateState(cand, baseline, pack, rates);
                        evaluated++;
                        if (ev.AllChecksPassed)
                        {
                            pool.Add(ev);
                            if (!best.AllChecksPassed || ev.TotalCostInr < best.TotalCostInr - 10.0)
                            {
                                best = ev;
                                work = cand.Clone();
                                improved = true;
                            }
                        }
                    }
                }

                foreach (double wt in WallThicknessesMm)
                {
                    // Only wall thickness is searched; wall length keeps its baseline value.
                    if (wt > baseline.WallThicknessMm + 50) continue;
                    var cand = work.Clone();
                    cand.WallThicknessMm = wt;
                    var ev = EvaluateState(cand, baseline, pack, rates);
                    evaluated++;
                    if (ev.AllChecksPassed)
                    {
                        pool.Add(ev);
                        if (!best.AllChecksPassed || ev.TotalCostInr < best.TotalCostInr - 10.0)
                        {
                            best = ev;
                            work = cand.Clone();
                            improved = true;
                        }
                    }
                }

                foreach (double fs in FootingSizesM)
                {
                    // Footings may grow at most 0.2 m in plan and 50 mm in thickness beyond the
                    // baseline.
                    if (fs > baseline.FootingSizeM + 0.2) continue;
                    foreach (double ft in FootingThicknessesMm)
                    {
                        if (ft > baseline.FootingThickMm + 50) continue;
                        var cand = work.Clone();
                        cand.FootingSizeM = fs;
                        cand.FootingThickMm = ft;
                        var ev = EvaluateState(cand, baseline, pack, rates);
                        evaluated++;
                        if (ev.AllChecksPassed)
                        {
                            pool.Add(ev);
                            if (!best.AllChecksPassed || ev.TotalCostInr < best.TotalCostInr - 10.0)
                            {
                                best = ev;
                                work = cand.Clone();
                                improved = true;
                            }
                        }
                    }
                }

                // A pass with no accepted candidate ends the search, because later passes would
                // start from the same state.
                if (!improved) break;
            }

            // Builds the frontier by walking the passing candidates from cheapest to dearest. A
            // candidate is kept only if its D/C is more than 0.01 below the last one kept.
            // Example: (100, 0.95), (110, 0.945), (120, 0.90) keeps the first and third.
            // Duplicates in the pool are filtered the same way.
            var pareto = new List<InDesignEvaluation>();
            foreach (var cand in pool.OrderBy(e => e.TotalCostInr))
            {
                if (pareto.Count == 0 || cand.MaxDcRatio < pareto[pareto.Count - 1].MaxDcRatio - 0.01)
                    pareto.Add(cand);
            }

            // Changes always compare the evaluated baseline with the best state, even when they
            // are the same state.
            var changes = BuildChanges(evalBaseline.State, best.State, rates);
            return new InOptimizationResult
            {
                Pack = pack,
                Rates = rates,
                Baseline = evalBaseline,
                Optimized = best,
                ParetoFrontier = pareto,
                Changes = changes,
                CandidatesEvaluated = evaluated,
                SourceMode = sourceMode
            };
        }

        /// <summary>
        /// Always returns exactly four entries (column, beam, wall, footing), including ones with
        /// no change. Deltas use the optimized counts and lengths. Savings are the negative of the
        /// added cost, so a positive value means cheaper.
        /// </summary>
        private static List<InSectionChange> BuildChanges(InDesignState b, InDesignState o, InCostRates rates)
        {
            var changes = new List<InSectionChange>();

            // The change in section area in mm² is divided by 1e6 to give m², then multiplied by
            // count and height. Example: going from 650² to 600² saves 0.0625 m² per metre of
            // column.
            double dVolCol = o.ColumnCount * ((o.ColWidthMm * o.ColDepthMm) - (b.ColWidthMm * b.ColDepthMm)) / 1_000_000.0 * o.AvgColumnHeightM;
            double dRebarCol = o.ColumnCount * ((o.ColBarCount * InRebar.UnitWeightKgPerM(o.ColBarDiaMm)) - (b.ColBarCount * InRebar.UnitWeightKgPerM(b.ColBarDiaMm))) * o.AvgColumnHeightM * 1.25 / 1000.0;
            changes.Add(new InSectionChange
            {
                MemberType = "Column",
                GroupName = "Typical RC Columns",
                Count = o.ColumnCount,
                BeforeSection = string.Format("{0:0}x{1:0} ({2}-T{3})", b.ColWidthMm, b.ColDepthMm, b.ColBarCount, b.ColBarDiaMm),
                AfterSection = string.Format("{0:0}x{1:0} ({2}-T{3})", o.ColWidthMm, o.ColDepthMm, o.ColBarCount, o.ColBarDiaMm),
                DeltaConcreteM3 = dVolCol,
                DeltaRebarTonnes = dRebarCol,
                SavingsInr = -(dVolCol * rates.ConcreteInrPerM3 + dRebarCol * rates.RebarInrPerTonne)
            });

            double dVolBeam = o.BeamCount * ((o.BeamWidthMm * o.BeamDepthMm) - (b.BeamWidthMm * b.BeamDepthMm)) / 1_000_000.0 * o.AvgBeamLengthM;
            double dRebarBeam = o.BeamCount * (((o.BeamTopBars + o.BeamBotBars) * InRebar.UnitWeightKgPerM(o.BeamBarDiaMm)) - ((b.BeamTopBars + b.BeamBotBars) * InRebar.UnitWeightKgPerM(b.BeamBarDiaMm))) * o.AvgBeamLengthM * 1.22 / 1000.0;
            changes.Add(new InSectionChange
            {
                MemberType = "Beam",
                GroupName = "Typical Frame Beams",
                Count = o.BeamCount,
                BeforeSection = string.Format("{0:0}x{1:0} ({2}/{3}-T{4})", b.BeamWidthMm, b.BeamDepthMm, b.BeamTopBars, b.BeamBotBars, b.BeamBarDiaMm),
                AfterSection = string.Format("{0:0}x{1:0} ({2}/{3}-T{4})", o.BeamWidthMm, o.BeamDepthMm, o.BeamTopBars, o.BeamBotBars, o.BeamBarDiaMm),
                DeltaConcreteM3 = dVolBeam,
                DeltaRebarTonnes = dRebarBeam,
                SavingsInr = -(dVolBeam * rates.ConcreteInrPerM3 + dRebarBeam * rates.RebarInrPerTonne)
            });

            // Wall deltas assume two walls and the same 1.1% steel ratio used in EvaluateState.
            double dThick = (o.WallThicknessMm - b.WallThicknessMm) / 1000.0;
            double dVolWall = 2.0 * (o.WallLengthMm / 1000.0) * dThick * o.TotalWallHeightM;
            double dRebarWall = dVolWall * 0.011 * 7.85;
            changes.Add(new InSectionChange
            {
                MemberType = "ShearWall",
                GroupName = "Core Shear Walls",
                Count = o.WallCount,
                BeforeSection = string.Format("t={0:0} mm (L={1:0})", b.WallThicknessMm, b.WallLengthMm),
                AfterSection = string.Format("t={0:0} mm (L={1:0})", o.WallThicknessMm, o.WallLengthMm),
                DeltaConcreteM3 = dVolWall,
                DeltaRebarTonnes = dRebarWall,
                SavingsInr = -(dVolWall * rates.ConcreteInrPerM3 + dRebarWall * rates.RebarInrPerTonne)
            });

            // Footing deltas use plain volume and a fixed 0.56% steel ratio at 7.85 t/m³. They can
            // therefore differ from the foundation quantities that DeltaInFoundation supplies to
            // the cost totals.
            double bFootingVolM3 = b.FootingSizeM * b.FootingSizeM * (b.FootingThickMm / 1000.0);
            double dVolF = (o.FootingCount * o.FootingSizeM * o.FootingSizeM * (o.FootingThickMm / 1000.0)) - o.FootingCount * bFootingVolM3;
            double dRebarF = dVolF * 0.0056 * 7.85;
            changes.Add(new InSectionChange
            {
                MemberType = "Foundation",
                GroupName = "Isolated / Spread Footings",
                Count = o.FootingCount,
                BeforeSection = string.Format("{0:0.0}x{1:0.0}m t={2:0}mm", b.FootingSizeM, b.FootingSizeM, b.FootingThickMm),
                AfterSection = string.Format("{0:0.0}x{1:0.0}m t={2:0}mm", o.FootingSizeM, o.FootingSizeM, o.FootingThickMm),
                DeltaConcreteM3 = dVolF,
                DeltaRebarTonnes = dRebarF,
                SavingsInr = -(dVolF * rates.ConcreteInrPerM3 + dRebarF * rates.RebarInrPerTonne)
            });

            return changes;
        }

        /// <summary>
        /// Creates the folder if needed and overwrites all five files. The same seismic comparison
        /// is written under two file names.
        /// </summary>
        public static void WriteOutputs(string outDir, InOptimizationResult res)
        {
            Directory.CreateDirectory(outDir);
            WriteChangesCsv(Path.Combine(outDir, "changes.csv"), res.Changes);
            SeismicIs1893.WriteCsv(Path.Combine(outDir, "seismic-is1893.csv"), res.Baseline.Seismic, res.Optimized.Seismic);
            SeismicIs1893.WriteCsv(Path.Combine(outDir, "seismic.csv"), res.Baseline.Seismic, res.Optimized.Seismic);
            WriteSummaryCsv(Path.Combine(outDir, "summary.csv"), res);
            WriteSummaryJson(Path.Combine(outDir, "summary.json"), res);
        }

        /// <summary>
        /// Fields are joined without quoting. This keeps columns aligned only while the section and
        /// group strings from BuildChanges contain no commas, which holds for their current
        /// formats.
        /// </summary>
        private static void WriteChangesCsv(string path, List<InSectionChange> changes)
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("MemberType,GroupName,Count,BeforeSection,AfterSection,DeltaConcrete_m3,DeltaRebar_MT,Savings_INR");
            foreach (var c in changes)
            {
                sb.AppendLine(string.Join(",", new[]
                {
                    c.MemberType,
                    c.GroupName,
                    c.Count.ToString(inv),
                    c.BeforeSection,
                    c.AfterSection,
                    c.DeltaConcreteM3.ToString("0.00", inv),
                    c.DeltaRebarTonnes.ToString("0.000", inv),
                    c.SavingsInr.ToString("0.00", inv)
                }));
            }
            // UTF-8 without a byte order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static void WriteSummaryCsv(string path, InOptimizationResult res)
        {
            var inv = CultureInfo.InvariantCulture;
            var b = res.Baseline;
            var o = res.Optimized;
            // Cost of a cubic metre of rebar relative to a cubic metre of concrete: the per-tonne
            // rate over the per-m³ rate, times 7.85 t/m³. Example: 60000 / 6000 × 7.85 = 78.5.
            double steelRatio = res.Rates.RebarInrPerTonne / Math.Max(1.0, res.Rates.ConcreteInrPerM3) * 7.85;
            var sb = new StringBuilder();
            sb.AppendLine("key,value");
            // The summary pass flag reflects the optimized state only; "0" means no evaluated
            // state passed.
            sb.AppendLine("pass," + (o.AllChecksPassed ? "1" : "0"));
            sb.AppendLine("concrete0," + b.ConcreteVolumeM3.ToString("0.00", inv));
            sb.AppendLine("concrete1," + o.ConcreteVolumeM3.ToString("0.00", inv));
            sb.AppendLine("walls0,0");
            sb.AppendLine("walls1,0");
            sb.AppendLine("steel0," + b.RebarMassTonnes.ToString("0.000", inv));
            sb.AppendLine("steel1," + o.RebarMassTonnes.ToString("0.000", inv));
            sb.AppendLine("ties0,0");
            sb.AppendLine("ties1,0");
            sb.AppendLine("steelCostRatio," + steelRatio.ToString("0.00", inv));
            sb.AppendLine("costInr0," + b.TotalCostInr.ToString("0.00", inv));
            sb.AppendLine("costInr1," + o.TotalCostInr.ToString("0.00", inv));
            sb.AppendLine("savingsInr," + res.SavingsInr.ToString("0.00", inv));
            sb.AppendLine("savingsPct," + res.SavingsPercent.ToString("0.00", inv));
            sb.AppendLine("steelKgPerSqFt0," + b.SteelIntensityKgPerSqFt.ToString("0.00", inv));
            sb.AppendLine("steelKgPerSqFt1," + o.SteelIntensityKgPerSqFt.ToString("0.00", inv));
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The JSON is written by hand. Text values go through SimpleJson.Escape, and numbers use
        /// the invariant culture so decimals always use a dot. Enum values are inserted unescaped,
        /// and the last member has no trailing comma.
        /// </summary>
        private static void WriteSummaryJson(string path, InOptimizationResult res)
        {
            var inv = CultureInfo.InvariantCulture;
            var b = res.Baseline;
            var o = res.Optimized;
            var sb = new StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("  \"standard\": \"IS 456:2000 / IS 1893:2016 / IS 13920:2016 / IS 16700:2023\",");
            sb.AppendLine($"  \"jurisdiction\": \"{SimpleJson.Escape(res.Pack.Jurisdiction.ToString())}\",");
            sb.AppendLine($"  \"municipalName\": \"{SimpleJson.Escape(o.Seismic.MunicipalName)}\",");
            sb.AppendLine($"  \"byeLaw\": \"{SimpleJson.Escape(o.Seismic.ByeLaw)}\",");
            sb.AppendLine("  \"currency\": \"INR\",");
            sb.AppendLine($"  \"sourceMode\": \"{SimpleJson.Escape(res.SourceMode)}\",");
            sb.AppendLine($"  \"seismicZone\": \"{o.Seismic.SeismicZone}\",");
            sb.AppendLine($"  \"zoneFactorZ\": {o.Seismic.ZoneFactorZ.ToString("0.00", inv)},");
            sb.AppendLine($"  \"sfrs\": \"{o.Seismic.SfrsType}\",");
            // The grade is printed with no decimals, so 32.5 MPa appears as M32 or M33 after
            // rounding.
            sb.AppendLine($"  \"concreteGrade\": \"M{o.State.FckMpa:0}\",");
            sb.AppendLine($"  \"steelGrade\": \"{SimpleJson.Escape(o.State.SteelGrade)}\",");
            sb.AppendLine($"  \"concreteRateInrPerM3\": {res.Rates.ConcreteInrPerM3.ToString("0.00", inv)},");
            sb.AppendLine($"  \"rebarRateInrPerTonne\": {res.Rates.RebarInrPerTonne.ToString("0.00", inv)},");
            sb.AppendLine($"  \"candidatesEvaluated\": {res.CandidatesEvaluated},");
            sb.AppendLine($"  \"builtUpAreaSqFt\": {o.State.BuiltUpAreaSqFt.ToString("0.0", inv)},");
            sb.AppendLine($"  \"baselineCostInr\": {b.TotalCostInr.ToString("0.00", inv)},");
            sb.AppendLine($"  \"optimizedCostInr\": {o.TotalCostInr.ToString("0.00", inv)},");
            sb.AppendLine($"  \"savingsInr\": {res.SavingsInr.ToString("0.00", inv)},");
            sb.AppendLine($"  \"savingsPercent\": {res.SavingsPercent.ToString("0.00", inv)},");
            sb.AppendLine($"  \"baselineConcreteM3\": {b.ConcreteVolumeM3.ToString("0.00", inv)},");
            sb.AppendLine($"  \"optimizedConcreteM3\": {o.ConcreteVolumeM3.ToString("0.00", inv)},");
            sb.AppendLine($"  \"baselineRebarMT\": {b.RebarMassTonnes.ToString("0.000", inv)},");
            sb.AppendLine($"  \"optimizedRebarMT\": {o.RebarMassTonnes.ToString("0.000", inv)},");
            sb.AppendLine($"  \"baselineSteelKgPerSqFt\": {b.SteelIntensityKgPerSqFt.ToString("0.00", inv)},");
            sb.AppendLine($"  \"optimizedSteelKgPerSqFt\": {o.SteelIntensityKgPerSqFt.ToString("0.00", inv)},");
            sb.AppendLine($"  \"baselinePeriodSec\": {b.PeriodSec.ToString("0.000", inv)},");
            sb.AppendLine($"  \"optimizedPeriodSec\": {o.PeriodSec.ToString("0.000", inv)},");
            sb.AppendLine($"  \"baselineBaseShearKn\": {b.Seismic.BaseShearKn.ToString("0.0", inv)},");
            sb.AppendLine($"  \"optimizedBaseShearKn\": {o.Seismic.BaseShearKn.ToString("0.0", inv)},");
            sb.AppendLine($"  \"optimizedMaxDrift\": {o.MaxDriftRatio.ToString("0.0000", inv)},");
            sb.AppendLine($"  \"driftLimit\": {o.Seismic.DriftLimitRatio.ToString("0.0000", inv)},");
            sb.AppendLine($"  \"optimizedMaxDc\": {o.MaxDcRatio.ToString("0.000", inv)},");
            sb.AppendLine($"  \"allChecksPassed\": {(o.AllChecksPassed ? "true" : "false")}");
            sb.AppendLine("}");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
