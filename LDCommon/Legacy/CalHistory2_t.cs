using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The meter's calibration history: for each calibration type the last entries of that type.
    /// A null <see cref="type"/> means no history was read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalHistory2_t
    {
        // The same counts as SlmConstants.CalTypes, CalHists and ThirdOctaveBins; attribute
        // arguments must be constants of this assembly.
        internal const int Types = 2;
        internal const int Hists = 10;
        internal const int MaxBins = 36;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = Types)]
        public CalTypeHistory2_t[] type;
    }
}
