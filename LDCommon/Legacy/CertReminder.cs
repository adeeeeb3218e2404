namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>How long before the next certification the meter reminds the user, in its numbering.</summary>
    public enum CertReminder
    {
        Off = 0,
        Weeks1,
        Weeks2,
        Month1,
        Months2
    }
}
