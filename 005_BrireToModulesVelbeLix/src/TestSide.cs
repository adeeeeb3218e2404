namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Stored in the SideTested column of the results.
    /// </summary>
    public enum TestSide
    {
        Left = 0,
        Right = 1,
        Binaural = 2
    }
}
