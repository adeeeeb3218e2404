/*
 * Hearing level results over the 39 frequencies in a fixed layout: two float arrays and one short
 * array, then three scalar fields.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct HearingLevelData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Frequency; //[MAUD_NUM_FREQS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] MeasuredSpl; //[MAUD_NUM_FREQS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
        public short[] SelectedHL; //[MAUD_NUM_FREQS];
        /// <summary>
        /// Forehead marshals as one byte while Binaural below is a four-byte BOOL, so the two
        /// fields differ in layout.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool Forehead;
        public short IncidenceAngle;

        [MarshalAs(UnmanagedType.Bool)]
        public bool Binaural;
    }
}
