namespace EtabsDeltaIn
{
    /// <summary>
    /// One code check: what was checked, against which clause, on which member, and how the
    /// demand compares with the capacity. DcRatio above 1 marks an overstressed member, but
    /// Passed is set by each check from its own limits.
    /// </summary>
    public sealed class InCheckResult
    {
        public string CheckId { get; set; }
        public string Clause { get; set; }
        public string Member { get; set; }
        public double Demand { get; set; }
        public double Capacity { get; set; }
        public double DcRatio { get; set; }
        public bool Passed { get; set; }
        public string Summary { get; set; }
    }
}
