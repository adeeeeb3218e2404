namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Receives the messages a WebSocket and its owner write about the connection.
    /// </summary>
    public interface IWebSocketLogger
    {
        void Debug(string message);

        void Info(string message);

        void Error(string message);
    }
}
