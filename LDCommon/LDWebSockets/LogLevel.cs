namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Severity of a log message, lowest first. A Logger writes the messages at or above its level.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Error,
        Critical
    }
}
