namespace Etabs.Plugins.In
{
    /// <summary>Indian Bureau of Standards code selection versions.</summary>
    public enum InCodeVersion { IS_1893_2016, IS_1893_Future }

    /// <summary>Indian municipal design jurisdictional overlays.</summary>
    public enum InMunicipalJurisdiction { National_NBC, BMC_Mumbai_DCPR, Maharashtra_UDCPR, Delhi_MCD_UBBL, Gujarat_GDCR, TamilNadu_TNCDBR, Karnataka_BBMP, Hill_State_Special }
}
