/*
 * Codes 0 to 5 fill the low bits, while Legacy, Installed and Custom3 are separate bits, e.g.
 * Updated | Legacy = 0x0A.
 */
using System;

namespace BrireTo.Modules.VelbeLix
{
    [Flags]
    public enum RecordStatus : int
    {
        Active = 0x00,
        InActive = 0x01,
        Updated = 0x02,
        Superceeded = 0x03,
        User = 0x04,
        Removed = 0x05,
        Legacy = 0x08,
        Installed = 0x10,
        Custom3 = 0x80
    }
}
