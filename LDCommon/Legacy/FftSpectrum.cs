using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One FFT spectrum of an SLM record (the overall one, or one of the FFT history): averaged,
    /// maximum and Z-weighted averaged levels (dB) per line, and the tones found in it.
    /// </summary>
    public class FftSpectrum
    {
        /// <summary>Seconds since SlmConstants.Epoch.</summary>
        public uint TimeStamp { get; set; }

        public float[] Avg { get; set; }

        public float[] Max { get; set; }

        public float[] Z { get; set; }

        /// <summary>Tones of this spectrum, once the tonality has been assessed.</summary>
        public IList<ToneInfo> ToneInfo { get; set; } = new List<ToneInfo>();

        /// <summary>
        /// Level of a line. VsqNEAR gives it rounded to the nearest 0.1 dB.
        /// </summary>
        public float GetData(FftLevel level, int line, VsqConvert convert)
        {
            float[] values;
            switch (level)
            {
                case FftLevel.Avg:
                    values = Avg;
                    break;
                case FftLevel.Max:
                    values = Max;
                    break;
                default:
                    values = Z;
                    break;
            }
            float value = values[line];
            if (convert == VsqConvert.VsqNEAR)
            {
                value = (float)Math.Round(value, 1, MidpointRounding.AwayFromZero);
            }
            return value;
        }
    }
}
