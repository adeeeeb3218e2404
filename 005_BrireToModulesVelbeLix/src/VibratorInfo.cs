using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Bone vibrator record; Coupler is the legacy coupler type of the mastoid it is measured on.
    /// </summary>
    [Serializable]
    public struct VibratorInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
        public string Manufacturer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string Model;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string SerialNumber;

        public short Coupler;   // Coupler type, _318 _9A, _711 etc.
    }
}
