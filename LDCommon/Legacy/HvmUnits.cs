namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Display units of an HVM vibration meter.
    /// </summary>
    public enum HvmUnits
    {
        dB,
        g,
        mps2,
        fps2,
    }
}
