namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Outcome of translating a data file.
    /// </summary>
    public enum ServiceResponse
    {
        /// <summary>Every record was read whole.</summary>
        Success,

        /// <summary>The file ended inside a record; what it held was read.</summary>
        Truncated,

        /// <summary>A record held a block that could not be read; the blocks before it were.</summary>
        Error,

        /// <summary>The file held several records; each was saved to a file of its own.</summary>
        MultiRecsSaved,
    }
}
