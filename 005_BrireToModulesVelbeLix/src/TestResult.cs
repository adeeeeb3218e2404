/*
 * Packs pass, fail and select bits for left, right and binaural into separate bytes; e.g. LeftPass
 * | RightFail = 0x0201, and masking that with RightMask and shifting right by 8 gives 0x02.
 */
using System;

namespace BrireTo.Modules.VelbeLix
{
    [Flags]
    public enum TestResult
    {
        None = 0,
        LeftPass = 0x01,
        LeftFail = 0x02,
        LeftSelect = 0x04,
        LeftFuture = 0x08,
        LeftMask = 0xFF,

        RightPass = 0x0100,
        RightFail = 0x0200,
        RightSelect = 0x0400,
        RightFuture = 0x0800,
        RightMask = 0xFF00,

        BinauralPass = 0x010000,
        BinauralFail = 0x020000,
        BinauralSelect = 0x040000,
        BinauralFuture = 0x080000,
        BinauralMask = 0xFF0000,

    }
}
