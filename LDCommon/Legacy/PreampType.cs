namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The preamplifier a meter was calibrated with, as the meter numbers it. The meters number
    /// their preamps in order, so a value above a meter family's highest type is not valid for it.
    /// </summary>
    public enum PreampType
    {
        LDPrm2103 = 0,
        PT_FREE_HALFIN_CLASS1A = 1,
        PT_BODY_1P5IN_CSR = 2
    }
}
