namespace EtabsDeltaIn
{
    /// <summary>
    /// Rectangular RC column input for the P-M-M and capacity-shear checks. The defaults are a
    /// 500x500 M30 Fe500 column with 12 bars of 20 mm at 40 mm cover, 3000 mm clear height and
    /// an elastic shear of 100 kN.
    /// </summary>
    public sealed class InColumnCheckInput
    {
        public string Name { get; set; } = "C1";
        public double WidthMm { get; set; } = 500.0;
        public double DepthMm { get; set; } = 500.0;
        public double ClearHeightMm { get; set; } = 3000.0;
        public double FckMpa { get; set; } = 30.0;
        public double FyMpa { get; set; } = 500.0;
        public int BarDiaMm { get; set; } = 20;
        public int BarCount { get; set; } = 12;
        public double CoverMm { get; set; } = 40.0;
        public double PuKn { get; set; } = 1800.0;
        public double MuxKnm { get; set; } = 160.0;
        public double MuyKnm { get; set; } = 100.0;
        public double VuElasticKn { get; set; } = 100.0;
        public bool IsDuctile { get; set; } = true;
    }
}
