namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Frequency weighting of RMS levels and spectra.
    /// </summary>
    public enum FrequencyWeighting
    {
        A,
        C,
        Z,
    }
}
