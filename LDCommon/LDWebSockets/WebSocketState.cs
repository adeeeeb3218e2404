namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Where a WebSocket is in its life: New until Connect, Open after the handshake, Closing once
    /// a close frame was sent, Closed when the connection has ended (or never opened).
    /// </summary>
    public enum WebSocketState
    {
        New,
        Connecting,
        Open,
        Closing,
        Closed
    }
}
