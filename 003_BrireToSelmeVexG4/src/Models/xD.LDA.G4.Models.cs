using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// Base for meter connections. It provides the IMeter MeterType and SerialNumber as plain
    /// auto-properties.
    /// </summary>
    public abstract class HLDConnection : IMeter
    {
        public MeterType MeterType
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }
    }
}
