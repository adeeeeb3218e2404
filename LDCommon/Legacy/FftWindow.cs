namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Time window of an FFT measurement.
    /// </summary>
    public enum FftWindow
    {
        Hanning,
        Uniform,
        FlatTop,
    }
}
