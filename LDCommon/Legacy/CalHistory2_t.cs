using System.Runtime.InteropServices;
using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The meter's calibration history: for each calibration type the last entries of that type.
    /// A null <see cref="type"/> means no history was read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalHistory2_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SlmConstants.CalTypes)]
        public CalTypeHistory2_t[] type;
    }
}
