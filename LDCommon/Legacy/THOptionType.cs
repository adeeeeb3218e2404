namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Kind of a series a time history can be charted as: a metric, or the 1/1 or 1/3 octave
    /// spectra.
    /// </summary>
    public enum THOptionType
    {
        TH,
        OBA_11,
        OBA_13,
    }
}
