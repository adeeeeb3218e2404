/*
 * Broadband results in a fixed marshaling layout, where the FFT block sets most of the unmanaged
 * size.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct BroadBandData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.R4)]
        public float[] SplAt1000Hz; //[MAUD_HEARINGTEST];

        public int SelectedHL;

        // BOOL
        public byte Is1000Hz; // byte is (Is1000Hz == TRUE)

        /// <summary>
        /// 1203 floats held inline, 4812 bytes per instance.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1203, ArraySubType = UnmanagedType.R4)]
        public float[] FFTData; //[MAUD_BROADBAND][MA_1203];
    }
}
