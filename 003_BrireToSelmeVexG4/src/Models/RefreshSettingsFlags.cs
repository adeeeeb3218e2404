/*
 * Bit flags to combine: Measurement is 1 and System is 2, so both give 3.
 */
using System;

namespace BrireTo.SelmeVex.G4.Models
{
    [Flags]
    public enum RefreshSettingsFlags {
        None = 0,
        Measurement = (1 << 0),
        System = (1 << 1),
    }
}
