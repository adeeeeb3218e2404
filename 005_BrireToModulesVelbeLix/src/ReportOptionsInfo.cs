/*
 * One four-byte BOOL per test, T_NUMTESTS (15) entries, choosing which tests a report includes.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.Modules.VelbeLix
{
    [Serializable]
    public struct ReportOptionsInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = AuditConstants.T_NUMTESTS, ArraySubType = UnmanagedType.Bool)]
        public bool[] IncludeTests;
    }
}
