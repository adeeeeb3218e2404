namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Standard the tonality of an FFT measurement is assessed by (NA: none).
    /// </summary>
    public enum FftTonalityStandard
    {
        NA,
        ISO1996,
    }
}
