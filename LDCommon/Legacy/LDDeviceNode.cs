namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A meter found on one of the PC's connections: what identifies it and how to sign in to it.
    /// </summary>
    public abstract class LDDeviceNode
    {
        protected LDDeviceNode(string serialNumber, string password)
        {
            SerialNumber = serialNumber ?? string.Empty;
            Password = password ?? string.Empty;
        }

        public string SerialNumber { get; }

        public string Password { get; }

        /// <summary>The name the user gave the meter; empty until one is known.</summary>
        public string MeterName { get; set; } = string.Empty;
    }
}
