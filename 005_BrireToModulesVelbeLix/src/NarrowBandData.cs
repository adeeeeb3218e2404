using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Arrays are indexed by FreqIndex; both bools are four bytes wide.
    /// </summary>
    [Serializable]
    public struct NarrowBandData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] MeasuredSpl; //[MAUD_NUM_FREQS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
        public short[] SelectedHL; //[MAUD_NUM_FREQS];

        [MarshalAs(UnmanagedType.Bool)]
        public bool Forehead;
        public short IncidenceAngle;//- the angle between the fixture axis and the sound source propagation path
        [MarshalAs(UnmanagedType.Bool)]
        public bool Binaural;
    }
}
