/*
 * Holds the result of evaluating one structural design and of an optimization run that compares a
 * baseline evaluation with an optimized one. The savings figures are derived on read from those
 * two evaluations' cost and steel-intensity values.
 */
using System.Collections.Generic;

namespace EtabsDeltaIn
{
    public sealed class InDesignEvaluation
    {
        public InDesignState State { get; set; }
        public List<InCheckResult> Checks { get; set; } = new List<InCheckResult>();
        public InSeismicSummary Seismic { get; set; }
        public Dictionary<string, double> StiffnessModifiers { get; set; } = new Dictionary<string, double>();
        public InFoundationResult Foundation { get; set; }
        public double PeriodSec { get; set; }
        public double MaxDriftRatio { get; set; }
        public bool DriftPassed { get; set; }
        public bool AllChecksPassed { get; set; }
        public double MaxDcRatio { get; set; }
        public double ConcreteVolumeM3 { get; set; }
        public double RebarMassTonnes { get; set; }
        public double TotalCostInr { get; set; }
        public double SteelIntensityKgPerSqFt { get; set; }
        public double ConcreteIntensityM3PerSqFt { get; set; }
    }

    public sealed class InOptimizationResult
    {
        public InPackValues Pack { get; set; }
        public InCostRates Rates { get; set; }
        public InDesignEvaluation Baseline { get; set; }
        public InDesignEvaluation Optimized { get; set; }
        public List<InSectionChange> Changes { get; set; } = new List<InSectionChange>();
        public List<InDesignEvaluation> ParetoFrontier { get; set; } = new List<InDesignEvaluation>();
        public int CandidatesEvaluated { get; set; }
        public string SourceMode { get; set; }

        /// <summary>
        /// Baseline and Optimized must both be set before these derived values are read, since each
        /// dereferences them. A positive value means the optimized design costs less.
        /// </summary>
        public double SavingsInr => Baseline.TotalCostInr - Optimized.TotalCostInr;
        /// <summary>
        /// Returns 0 when the baseline cost is at most 1e-6 or NaN, since the negated comparison is
        /// true for NaN. For example, a baseline of 200 and an optimized cost of 150 give 50 / 200
        /// * 100 = 25.
        /// </summary>
        public double SavingsPercent => !(Baseline.TotalCostInr > 1e-6) ? 0.0 : SavingsInr / Baseline.TotalCostInr * 100.0;
        /// <summary>
        /// A positive value means the optimized design uses less steel per square foot than the
        /// baseline.
        /// </summary>
        public double SteelIntensityDeltaKgPerSqFt => Baseline.SteelIntensityKgPerSqFt - Optimized.SteelIntensityKgPerSqFt;
    }
}
