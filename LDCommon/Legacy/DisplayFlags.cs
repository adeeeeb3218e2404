using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Bits of the meter status word "uiStatusFlags".</summary>
    [Flags]
    public enum DisplayFlags : uint
    {
        None = 0,
        /// <summary>The user is editing a setting on the meter; its data view is not current.</summary>
        EditBusy = 0x00000001
    }
}
