namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Look of an exported spreadsheet: plain values under a header row.
    /// </summary>
    public enum XlxsOutputStyle
    {
        plain,
    }
}
