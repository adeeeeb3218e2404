using System;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>Bits of the meter's TAG_OPTION_FLAGS and TAG_MASK_OPTION properties.</summary>
    [Flags]
    public enum AllOptionFlags : uint
    {
        None = 0,
        AudioStreaming = 0x00000400
    }
}
