/*
 * Organization name, two header lines and serial port settings; C# long is 64 bits, so each baud
 * field takes eight bytes in the marshaled layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct PreferencesData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string OrganizationName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Header1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Header2;

        public short SlmComPort;
        public long SlmComBaud;
        public short AudComPort;
        public long AudComBaud;
    }
}
