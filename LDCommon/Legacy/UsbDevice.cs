namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>A meter attached over USB, as the setup manager lists it.</summary>
    public class UsbDevice : LDDeviceNode
    {
        public UsbDevice(string serialNumber, MeterType meterType, string lastConnected, int usbId, int catalogId, string meterName, string password)
            : base(serialNumber, password)
        {
            MeterType = meterType;
            LastConnected = lastConnected ?? string.Empty;
            UsbId = usbId;
            CatalogId = catalogId;
            MeterName = meterName ?? string.Empty;
        }

        public MeterType MeterType { get; }

        /// <summary>The model, as the meter catalogue compares it.</summary>
        public MeterType Model => MeterType;

        /// <summary>When the meter was last connected (date and time text).</summary>
        public string LastConnected { get; }

        public int UsbId { get; }

        /// <summary>Id of the meter's entry in the meter catalogue.</summary>
        public int CatalogId { get; }
    }
}
