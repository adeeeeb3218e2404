namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>The band mode an HVM measurement was made in.</summary>
    public enum OperatingMode
    {
        Broadband = 0,
        FullOct,
        ThirdOct
    }
}
