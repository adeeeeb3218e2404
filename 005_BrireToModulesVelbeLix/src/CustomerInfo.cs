/*
 * Customer name and two location lines as inline 41-character buffers, each holding up to 40
 * characters of text.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct CustomerInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Name;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Location1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 41)]
        public string Location2;
    }
}
