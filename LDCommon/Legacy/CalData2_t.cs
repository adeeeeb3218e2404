using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One calibration entry as the meter stores it in its calibration history
    /// (sdk?func=getCalHistory / getcalcheckhistory, little-endian, packed).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalData2_t
    {
        /// <summary>Seconds after SlmConstants.Epoch; 0 or less marks an empty slot.</summary>
        public int calibrationDate;

        /// <summary>The preamp the meter was calibrated with (a PreampType value).</summary>
        public int preampType;

        /// <summary>Calibration scale factor the meter applied.</summary>
        public float calibrationScale;

        /// <summary>Calibration offset (dB).</summary>
        public float calibrationOffset;

        /// <summary>Number of valid values in spectralData: 0, FullOctaveBins or ThirdOctaveBins.</summary>
        public int bins;

        /// <summary>Band levels (dB) measured during the calibration.</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalHistory2_t.MaxBins)]
        public float[] spectralData;
    }

    /// <summary>The history kept for one calibration type.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CalTypeHistory2_t
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = CalHistory2_t.Hists)]
        public CalData2_t[] data;
    }
}
