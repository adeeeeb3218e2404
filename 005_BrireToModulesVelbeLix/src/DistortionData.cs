/*
 * Distortion measurements stored as seven parallel float arrays, each NUMLOWFREQS (25) entries
 * long, so the struct marshals as 7 × 25 × 4 = 700 inline bytes; a default instance leaves every
 * array null.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct DistortionData
    {
        /// <summary>
        /// Sized by the low-frequency count only, not the full 39 of NUMTOTFREQS.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] FundamentalFreq; //[MAUD_HEARINGTEST][MA_25];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] FundamentalLevel; //[MAUD_HEARINGTEST][MA_25];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic2; //[MAUD_HEARINGTEST][MA_25];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic3; //[MAUD_HEARINGTEST][MA_25];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic4; //[MAUD_HEARINGTEST][MA_25];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Harmonic5;//[MAUD_HEARINGTEST][MA_25];
        /// <summary>
        /// Stored beside Harmonic2 to Harmonic5 at the same length; nothing in this struct derives
        /// it from them.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLOWFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] THDpercent;//[MAUD_HEARINGTEST][MA_25];
    }
}
