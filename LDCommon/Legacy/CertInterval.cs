namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Certification interval the meter keeps, in its numbering. The digits of a name are the
    /// number of years until the next certification; a name without digits means none is due.
    /// </summary>
    public enum CertInterval
    {
        Never = 0,
        Year1,
        Years2,
        Years3,
        Years5
    }
}
