namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>The meter's keypad lock, in the meter's numbering (status "LockMode").</summary>
    public enum LockMode
    {
        Unlocked = 0,
        LOCKED_MANUAL = 1,
        LOCKED_AUTO = 2,
        LOCKED_FULLY = 3
    }
}
