using System;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Raised once when the connection ends. WasClean is true when both sides exchanged close
    /// frames; a connection that was lost or never opened ends with code 1006 (abnormal).
    /// </summary>
    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(ushort code, string reason, bool wasClean)
        {
            Code = code;
            Reason = reason ?? String.Empty;
            WasClean = wasClean;
        }

        public ushort Code { get; private set; }

        public string Reason { get; private set; }

        public bool WasClean { get; private set; }
    }
}
