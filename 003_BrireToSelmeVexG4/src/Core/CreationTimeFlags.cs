/*
 * Bit flags: None is zero, and Upgrading is bit 0, value 1.
 */
using System;

namespace BrireTo.SelmeVex.G4.Core {
    [Flags]
    public enum CreationTimeFlags {
        None        = 0,
        Upgrading   = (1 << 0),
    }
}
