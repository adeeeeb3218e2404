/*
 * Linearity results for one frequency, with NUMLINLEVELS (141) measured SPL floats, 564 bytes,
 * held inline between scalar fields.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct LinearityData
    {
        public float AcumError;
        public float Frequency;
        public short MaxLevel;
        public float NoiseFloor;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMLINLEVELS, ArraySubType = UnmanagedType.R4)]
        public float[] MeasuredSpl; //[MAUD_NUM_LINEARITY];
        public short TestType;
        public short dBstep;
    }
}
