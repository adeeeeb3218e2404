namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One tone found in a spectrum by the tonality assessment: its frequency and level, the
    /// masking noise, audibility and adjustment, the bandwidth checks, and the FFT lines of its
    /// critical band and regression line.
    /// </summary>
    public class ToneInfo
    {
        public int ToneNum { get; set; }
        public float ToneFreq { get; set; }
        public float ToneLevel { get; set; }
        public float MaskingNoise { get; set; }
        public float CriticalBw { get; set; }
        public float Audibility { get; set; }
        public float Adjustment { get; set; }
        public float Bw3dB { get; set; }
        public float BwEff { get; set; }
        public bool Is3dBBwOk { get; set; }
        public bool IsEffBwOk { get; set; }
        public bool IsRegLineValid { get; set; }
        public int RegLineStart { get; set; }
        public int RegLineEnd { get; set; }
        public float Slope { get; set; }
        public float Intercept { get; set; }
        public int ToneIndex { get; set; }
        public int CritBandStart { get; set; }
        public int CritBandEnd { get; set; }

        /// <summary>
        /// Level the critical band is drawn at: the level of the tone it belongs to.
        /// </summary>
        public float GetCriticalBandLevel(float toneLevel)
        {
            return toneLevel;
        }

        /// <summary>
        /// Level of the regression line at an FFT line: intercept + slope × line.
        /// </summary>
        public float GetRegressionLineLevel(int lineNumber, float slope, float intercept)
        {
            return intercept + slope * lineNumber;
        }
    }
}
