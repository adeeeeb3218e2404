/*
 * A free-text comment of up to 511 characters plus 30 four-byte BOOL flags, all held inline.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct TestNoteData
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 512)]
        public string Comment;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30, ArraySubType = UnmanagedType.Bool)]
        public bool[] Flags;//[MAUD_NUM_TEST];
    }
}
