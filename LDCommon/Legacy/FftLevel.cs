namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The spectra an FFT measurement keeps: averaged and maximum levels in the selected frequency
    /// weighting, and the averaged Z-weighted (unweighted) levels used for tonality.
    /// </summary>
    public enum FftLevel
    {
        Avg,
        Max,
        Z,
    }
}
