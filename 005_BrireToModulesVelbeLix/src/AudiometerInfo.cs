/*
 * Holds audiometer details in a fixed layout for unmanaged marshaling: strings become inline
 * character buffers and arrays inline blocks, in declaration order, so reordering or resizing a
 * field changes the byte layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct AudiometerInfo
    {
        /// <summary>
        /// The buffer keeps one character for the terminator, so a SizeConst of 13 allows 12
        /// characters of text.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string CalDueDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string Type;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string InventoryNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string LastCalDate;

        public short NumberOfChannels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10, ArraySubType = System.Runtime.InteropServices.UnmanagedType.Bool)]
        public bool[] Options;

        /// <summary>
        /// One four-byte BOOL for each of the 39 (NUMTOTFREQS) frequencies; a default struct leaves
        /// this array null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.NUMTOTFREQS, ArraySubType = System.Runtime.InteropServices.UnmanagedType.Bool)]
        public bool[] FreqsAvail;

        public float FmModRate; // Hertz
        public float FmDeviation; // %
    }
}
