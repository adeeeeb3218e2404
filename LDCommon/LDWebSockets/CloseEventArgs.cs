using System;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Raised once when the connection ends, also when it was lost or never opened.
    /// </summary>
    public class CloseEventArgs : EventArgs
    {
    }
}
