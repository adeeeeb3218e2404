using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Which output drives the meter's display navigation, by connection.</summary>
    [Flags]
    public enum MeterDisplayFlags : uint
    {
        None = 0,
        User = 0x00000001,
        SerialOut = 0x00000002,
        AnalogOut = 0x00000004
    }
}
