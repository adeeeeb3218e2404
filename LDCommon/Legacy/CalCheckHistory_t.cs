using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The calibration checks an S831 keeps: each entry with the level of the calibrator it was
    /// checked against. A null <see cref="data"/> means no history was read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalCheckHistory_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalHistory2_t.Hists)]
        public CalData2_t[] data;

        /// <summary>Calibrator level (dB) of each entry in <see cref="data"/>.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalHistory2_t.Hists)]
        public float[] standardLevel;
    }
}
