using System;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// An error seen on the connection: a failed handshake, a broken socket or a bad frame.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
