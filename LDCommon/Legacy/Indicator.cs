using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Bits of the "indicators" word an 831C reports in its status.
    /// </summary>
    [Flags]
    public enum Indicator : uint
    {
        None = 0,
        CalRunning = 0x0001,
        Calibrated = 0x0002,
        AudioStreaming = 0x0004,
        SyncDatetimeGps = 0x0008,
        SyncDatetimeNtp = 0x0010,
    }
}
