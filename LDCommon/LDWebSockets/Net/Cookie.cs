using System;

namespace BrireTo.SelmeVex.LDWebSockets.Net
{
    /// <summary>
    /// A cookie the WebSocket sends with its opening handshake, as "Name=Value".
    /// </summary>
    public class Cookie
    {
        public string Name { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return String.Format("{0}={1}", Name, Value ?? String.Empty);
        }
    }
}
