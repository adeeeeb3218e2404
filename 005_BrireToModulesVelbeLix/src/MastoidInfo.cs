/*
 * Describes a mastoid in a fixed marshaling layout: text fields, three 39-entry response arrays
 * and a sensitivity value. CalMic embeds a whole MicrophoneInfo by value, so any change to that
 * struct's fields or sizes moves every field after it here.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct MastoidInfo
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
        public float Sensitivity; //dbV/? return -dB reading
        public MicrophoneInfo CalMic;

        /// <summary>
        /// A second response set beside Response and _201Response, each NUMTOTFREQS floats long.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] _318Response; //[MAUD_NUM_FREQS];

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] _201Response; //[MAUD_NUM_FREQS];
    }
}
