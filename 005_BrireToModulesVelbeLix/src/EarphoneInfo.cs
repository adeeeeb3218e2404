/*
 * Describes an earphone pair in a fixed marshaling layout: separate left and right serial numbers,
 * short codes for type and coupler, a 39-entry reference response and a predefined flag.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct EarphoneInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumberL;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumberR;

        public short Type;      // Transducer type, i.e. supra, insert, or headphone
        public short Coupler;   // Coupler type, _318 _9A, _711 etc.

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = UnmanagedType.R4)]
        public float[] Reference; // Frequency Response of transducer

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        /// <summary>
        /// Marshaled as a single byte, not the four-byte BOOL used in other structs.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)]
        public bool bIsPredefined;
    }
}
