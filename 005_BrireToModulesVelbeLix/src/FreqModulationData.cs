/*
 * Frequency modulation results as six parallel arrays of NUMTOTFREQS (39) entries: four float
 * arrays and two short flag arrays, giving 4 × 39 × 4 + 2 × 39 × 2 = 780 bytes inline.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct FreqModulationData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Frequency; //[MAUD_NUM_FREQS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] ModulationRate; //[MAUD_NUM_FREQS];
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] MinFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] MaxFrequency;
        /// <summary>
        /// I2 makes each entry two bytes, so each flag array is half the size of a float array.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
        public short[] Flag0;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.I2)]
        public short[] Flag1;
    }
}
