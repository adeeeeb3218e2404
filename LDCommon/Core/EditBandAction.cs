namespace BrireTo.SelmeVex.LDCommon.Core
{
    /// <summary>
    /// What an edit band does to the time-history samples it covers.
    /// </summary>
    public enum EditBandAction
    {
        /// <summary>The samples are kept with an offset (dB) added.</summary>
        Offset = 0,

        /// <summary>The samples are left out of the results.</summary>
        Exclude = 1,
    }
}
