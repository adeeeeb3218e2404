/*
 * Describes a measurement microphone for marshaling: text fields, a 39-entry response, a
 * sensitivity and grid corrections. MastoidInfo embeds this struct by value, so its layout is
 * shared with that struct.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct MicrophoneInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string CalDueDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Response; //[MAUD_NUM_FREQS];
        public float Sensitivity; //dbV/Pa return -dB reading

        /// <summary>
        /// Sized by NUMHIFREQS (14), so it covers fewer entries than the 39-entry Response.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMHIFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] GridCorrection;
    }
}
