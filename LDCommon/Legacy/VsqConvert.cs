namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// How a stored spectrum level is returned: as stored (No), or rounded to the nearest 0.1 dB
    /// the meter displays (VsqNEAR).
    /// </summary>
    public enum VsqConvert
    {
        No,
        VsqNEAR,
    }
}
