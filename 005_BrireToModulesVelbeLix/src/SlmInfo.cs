/*
 * Identifies a sound level meter with four inline text buffers, each holding one character fewer
 * than its SizeConst, e.g. 12 for the serial number.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct SlmInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string CalDueDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumber;
    }
}
