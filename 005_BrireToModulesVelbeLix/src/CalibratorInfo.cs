/*
 * Describes a calibrator in a fixed marshaling layout: four inline text buffers, each holding one
 * character fewer than its SizeConst, then two floats.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct CalibratorInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string CalDueDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumber;

        public float Frequency;
        public float Level;
    }
}
