namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>A meter reached over TCP/IP.</summary>
    public class TcpDevice : LDDeviceNode
    {
        public TcpDevice(string serialNumber, string password, string ipAddress, int port)
            : base(serialNumber, password)
        {
            IpAddress = ipAddress ?? string.Empty;
            Port = port;
        }

        public string IpAddress { get; }

        public int Port { get; }
    }
}
