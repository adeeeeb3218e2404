namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Where a file on a meter lives (the file list's "location").</summary>
    public enum PathType
    {
        Normal = 0,
        Internal,
        USB
    }
}
