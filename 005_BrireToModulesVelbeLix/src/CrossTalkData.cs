/*
 * Cross-talk readings at one frequency, with tone-on and tone-off values kept inline as three
 * floats each.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct CrossTalkData
    {
        public float Frequency;// //[MAUD_HEARINGTEST];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.R4)]
        public float[] ToneOn; // [MAUD_CHANNELS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.R4)]
        public float[] ToneOff; // [MAUD_CHANNELS];
    }
}
