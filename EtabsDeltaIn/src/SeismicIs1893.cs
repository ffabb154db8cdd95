using System;
using System.Globalization;
using System.IO;
using System.Text;
using Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// IS 1893 (Part 1):2016 equivalent static summary for one design state, with the municipal
    /// and code-version context taken from the pack values.
    /// </summary>
    public static class SeismicIs1893
    {
        /// <summary>
        /// Height above which IS 1893 Cl. 7.7.1 calls for dynamic analysis of a regular building
        /// (as the irregularity control uses it).
        /// </summary>
        public const double DynamicRsaHeightM = 15.0;

        /// <summary>
        /// Minimum design base shear coefficient of IS 1893:2016 Table 7, as a fraction of the
        /// seismic weight: 0.7% in Zone II, 1.1% in Zone III, 1.6% in Zone IV and 2.4% in Zone V.
        /// </summary>
        public static double MinBaseShearCoeff(InSeismicZone zone)
        {
            switch (zone)
            {
                case InSeismicZone.ZoneII: return 0.007;
                case InSeismicZone.ZoneIV: return 0.016;
                case InSeismicZone.ZoneV: return 0.024;
                default: return 0.011;
            }
        }

        /// <summary>
        /// periodSec is the period of the analysed state (TaModel). The design period is the
        /// shorter of it and the empirical Ta, so the base shear is never below the one the
        /// empirical period gives (Cl. 7.6.2 and 7.7.3). A weight of 0 or less takes the pack
        /// weight. Vb = Ah*W, but never below the Table 7 minimum.
        /// </summary>
        public static InSeismicSummary Evaluate(InPackValues pack, double periodSec, double weightKn, double torsionalRatio)
        {
            var mun = pack.MunicipalProfile;
            var s = new InSeismicSummary
            {
                Jurisdiction = mun.Jurisdiction,
                MunicipalName = mun.Name,
                ByeLaw = mun.ByeLaw,
                ProofCheckingAuthority = mun.ProofCheckingAuthority,
                CodeName = pack.CodeProfile.CodeName,
                SeismicZone = pack.SeismicZone,
                ZoneFactorZ = InSeismic.ZoneFactorZ(pack.SeismicZone),
                SoilType = pack.SoilType,
                SfrsType = pack.SfrsType,
                ImportanceI = pack.EffectiveI,
                ResponseReductionR = pack.EffectiveR,
                HeightM = pack.InHeightM,
                BaseDimM = pack.InBaseDimM,
                SeismicWeightKn = weightKn > 0d ? weightKn : pack.InWeightKn,
                TorsionalRatio = torsionalRatio
            };

            // A height of 0 means unknown, so no proof check is flagged.
            s.ProofCheckRequired = s.HeightM > 0d && s.HeightM >= mun.ProofCheckHeightM;
            s.IsTallBuilding = s.HeightM > InSeismic.TallBuildingThresholdM;

            s.TaEmpirical = InSeismic.EmpiricalPeriodTa(s.HeightM, s.BaseDimM, pack.PeriodFormula);
            s.TaModel = periodSec > 0d ? periodSec : s.TaEmpirical;
            s.TaDesign = Math.Min(s.TaModel, s.TaEmpirical);

            s.SaByG = InSeismic.SpectralAccelerationSaByG(s.TaDesign, s.SoilType, false);
            s.Ah = InSeismic.HorizontalSeismicCoeffAh(s.SeismicZone, s.ImportanceI, s.ResponseReductionR, s.SaByG);
            s.AhMin = MinBaseShearCoeff(s.SeismicZone);
            s.BaseShearMinKn = s.AhMin * s.SeismicWeightKn;
            s.BaseShearKn = Math.Max(s.Ah * s.SeismicWeightKn, s.BaseShearMinKn);

            s.DriftLimitRatio = InSeismic.MaxSeismicDriftRatio;
            s.WindTopDriftLimitRatio = InSeismic.TallWindTopDriftRatio;

            s.IsTorsionallyIrregular = torsionalRatio > InSeismic.TorsionDriftRatioLimit;
            s.RequiresDynamicRsa = s.IsTorsionallyIrregular || s.HeightM > DynamicRsaHeightM;
            // IS 13920:2016 applies to every RC building in Zones III, IV and V.
            s.DuctileDetailingMandatory = (int)s.SeismicZone >= (int)InSeismicZone.ZoneIII;
            return s;
        }

        /// <summary>
        /// Writes the baseline and optimized seismic parameters side by side (UTF-8, no BOM,
        /// invariant numbers).
        /// </summary>
        public static void WriteCsv(string path, InSeismicSummary baseline, InSeismicSummary optimized)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Parameter,Clause,Baseline,Optimized");
            void Row(string name, string clause, Func<InSeismicSummary, string> value)
            {
                sb.AppendLine(string.Join(",", Csv(name), Csv(clause), Csv(value(baseline)), Csv(value(optimized))));
            }

            Row("Municipal Jurisdiction", "Bye-law", x => x.MunicipalName);
            Row("Bye-Law", "Bye-law", x => x.ByeLaw);
            Row("Proof Checking Authority", "Bye-law", x => x.ProofCheckingAuthority);
            Row("Proof Check Required", "Bye-law", x => Yn(x.ProofCheckRequired));
            Row("Code", "IS 1893", x => x.CodeName);
            Row("Seismic Zone", "IS 1893 Table 3", x => x.SeismicZone.ToString());
            Row("Zone Factor Z", "IS 1893 Table 3", x => Num(x.ZoneFactorZ, "0.00"));
            Row("Soil Type", "IS 1893 Table 4", x => x.SoilType.ToString());
            Row("SFRS", "IS 1893 Table 9", x => x.SfrsType.ToString());
            Row("Importance Factor I", "IS 1893 Table 8", x => Num(x.ImportanceI, "0.00"));
            Row("Response Reduction R", "IS 1893 Table 9", x => Num(x.ResponseReductionR, "0.00"));
            Row("Height (m)", "IS 1893 Cl. 7.6.2", x => Num(x.HeightM, "0.00"));
            Row("Base Dimension (m)", "IS 1893 Cl. 7.6.2", x => Num(x.BaseDimM, "0.00"));
            Row("Seismic Weight (kN)", "IS 1893 Cl. 7.4", x => Num(x.SeismicWeightKn, "0.0"));
            Row("Tall Building (>50 m)", "IS 16700:2023", x => Yn(x.IsTallBuilding));
            Row("Ta Empirical (s)", "IS 1893 Cl. 7.6.2", x => Num(x.TaEmpirical, "0.000"));
            Row("Ta Model (s)", "IS 1893 Cl. 7.7.3", x => Num(x.TaModel, "0.000"));
            Row("Ta Design (s)", "IS 1893 Cl. 7.6.2 & 7.7.3", x => Num(x.TaDesign, "0.000"));
            Row("Sa/g", "IS 1893 Cl. 6.4.2", x => Num(x.SaByG, "0.000"));
            Row("Ah", "IS 1893 Cl. 6.4.2", x => Num(x.Ah, "0.0000"));
            Row("Ah Minimum", "IS 1893 Table 7", x => Num(x.AhMin, "0.0000"));
            Row("Base Shear Vb (kN)", "IS 1893 Cl. 7.6.1", x => Num(x.BaseShearKn, "0.0"));
            Row("Minimum Base Shear (kN)", "IS 1893 Table 7", x => Num(x.BaseShearMinKn, "0.0"));
            Row("Storey Drift Limit (delta/h)", "IS 1893 Cl. 7.11.1", x => Num(x.DriftLimitRatio, "0.0000"));
            Row("Wind Top Drift Limit (delta/H)", "IS 16700:2023", x => Num(x.WindTopDriftLimitRatio, "0.0000"));
            Row("Torsional Ratio", "IS 1893 Table 5", x => Num(x.TorsionalRatio, "0.00"));
            Row("Torsionally Irregular", "IS 1893 Table 5", x => Yn(x.IsTorsionallyIrregular));
            Row("Dynamic RSA Required", "IS 1893 Cl. 7.7.1", x => Yn(x.RequiresDynamicRsa));
            Row("Ductile Detailing Mandatory", "IS 13920:2016", x => Yn(x.DuctileDetailingMandatory));

            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string Num(double v, string format)
        {
            return v.ToString(format, CultureInfo.InvariantCulture);
        }

        private static string Yn(bool v)
        {
            return v ? "Yes" : "No";
        }

        private static string Csv(string v)
        {
            if (v == null) return "";
            // Fields holding a comma, quote or line break are quoted, with quotes doubled.
            if (v.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
    }
}
