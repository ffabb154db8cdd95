using System;
using System.Globalization;
using Com = Etabs.Plugins.In;

namespace EtabsDeltaIn
{
    /// <summary>
    /// Construction cost rates: concrete volume and rebar mass times INR rates.
    /// Captioned as an estimate, not a BOQ - real projects add formwork,
    /// scaffolding, labour, contractor margins and escalation on top of this.
    /// Rates are overridable (env var or arguments); the built-in values are
    /// representative, not a live market rate.
    /// </summary>
    public sealed class InCostRates
    {
        public double ConcreteInrPerM3 { get; set; } = 6500.0;
        public double RebarInrPerTonne { get; set; } = 62000.0;

        /// <summary>
        /// Precedence runs from built-in value, to environment variable, to argument. Each later
        /// source replaces the earlier one only when it is positive.
        /// </summary>
        public static InCostRates FromEnvironment(double? concreteOverride = null, double? rebarOverride = null)
        {
            var rates = new InCostRates();
            string e1 = Environment.GetEnvironmentVariable("IN_CONCRETE_INR_M3");
            double v1;
            // Invariant culture means the same value parses on any locale. Blank, unparsable, zero
            // or negative values leave the rate unchanged.
            if (!string.IsNullOrWhiteSpace(e1) && double.TryParse(e1, NumberStyles.Float, CultureInfo.InvariantCulture, out v1) && v1 > 0) rates.ConcreteInrPerM3 = v1;
            string e2 = Environment.GetEnvironmentVariable("IN_REBAR_INR_TONNE");
            double v2;
            if (!string.IsNullOrWhiteSpace(e2) && double.TryParse(e2, NumberStyles.Float, CultureInfo.InvariantCulture, out v2) && v2 > 0) rates.RebarInrPerTonne = v2;
            if (concreteOverride.HasValue && concreteOverride.Value > 0) rates.ConcreteInrPerM3 = concreteOverride.Value;
            if (rebarOverride.HasValue && rebarOverride.Value > 0) rates.RebarInrPerTonne = rebarOverride.Value;
            return rates;
        }
    }

    /// <summary>One proposed batched write, with the section footprint of what is being replaced/added.</summary>
    public sealed class InSectionChange
    {
        public string MemberType { get; set; }
        public string GroupName { get; set; }
        public int Count { get; set; }
        public string BeforeSection { get; set; }
        public string AfterSection { get; set; }
        public double DeltaConcreteM3 { get; set; }
        public double DeltaRebarTonnes { get; set; }
        public double SavingsInr { get; set; }
    }

    /// <summary>Per-type section values and building quantities.</summary>
    public sealed class InDesignState
    {
        public double ColWidthMm { get; set; }
        public double ColDepthMm { get; set; }
        public int ColBarCount { get; set; }
        public int ColBarDiaMm { get; set; } = 20;
        public double BeamWidthMm { get; set; }
        public double BeamDepthMm { get; set; }
        public int BeamTopBars { get; set; }
        public int BeamBotBars { get; set; }
        public int BeamBarDiaMm { get; set; } = 20;
        public double WallThicknessMm { get; set; }
        public double WallLengthMm { get; set; }
        public double FootingSizeM { get; set; }
        public double FootingThickMm { get; set; }
        public double FckMpa { get; set; } = 30.0;
        public double FyMpa { get; set; } = 500.0;
        public string SteelGrade { get; set; } = "Fe 500D";
        public int ColumnCount { get; set; } = 96;
        public double AvgColumnHeightM { get; set; } = 3.2;
        public int BeamCount { get; set; } = 160;
        public double AvgBeamLengthM { get; set; } = 5.5;
        public int WallCount { get; set; } = 16;
        public double TotalWallHeightM { get; set; } = 24.0;
        public int FootingCount { get; set; } = 12;
        public double BuiltUpAreaSqFt { get; set; } = 32000.0;

        /// <summary>
        /// A shallow copy is enough here. Every member is a value type or an immutable string, so
        /// changes to the copy never reach the original.
        /// </summary>
        public InDesignState Clone() { return (InDesignState)MemberwiseClone(); }
    }
}
