using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Nominal centre frequencies of 1/3 octave bands (base-ten series: band n at
    /// 1000 × 10^(n/10) Hz), each marked when it is also a full octave band (n a multiple of 3).
    /// By default the bands of the HVM octave spectra: 39 third-octave bands 0.4 Hz .. 2.5 kHz,
    /// 13 of them full octaves 0.5 Hz .. 2 kHz.
    /// </summary>
    public class OctaveFreqs
    {
        /// <summary>Band number of 0.4 Hz, the lowest HVM band, relative to 1 kHz.</summary>
        private const int HvmFirstBand = -34;

        /// <summary>Band number of 2.5 kHz, the highest HVM band, relative to 1 kHz.</summary>
        private const int HvmLastBand = 4;

        public OctaveFreqs()
            : this(HvmFirstBand, HvmLastBand)
        {
        }

        /// <summary>
        /// The bands firstBand .. lastBand (band numbers relative to 1 kHz).
        /// </summary>
        internal OctaveFreqs(int firstBand, int lastBand)
        {
            var list = new List<OctaveFreq>();
            for (int n = firstBand; n <= lastBand; n++)
            {
                double exact = 1000.0 * Math.Pow(10.0, n / 10.0);
                list.Add(new OctaveFreq(RoundToNominal(exact), n % 3 == 0));
            }
            ObaFreqList = list;
        }

        /// <summary>Bands from lowest to highest.</summary>
        public IList<OctaveFreq> ObaFreqList { get; }

        /// <summary>
        /// Nominal frequency: the exact one rounded to two significant digits, where 13, 32 and 79
        /// (and their decades) take the preferred numbers 12.5, 31.5 and 80 the bands are named by.
        /// </summary>
        private static double RoundToNominal(double exact)
        {
            double scale = Math.Pow(10, Math.Floor(Math.Log10(exact)) - 1);
            double twoDigits = Math.Round(exact / scale, MidpointRounding.AwayFromZero);
            if (twoDigits == 32)
            {
                twoDigits = 31.5;
            }
            else if (twoDigits == 13)
            {
                twoDigits = 12.5;
            }
            else if (twoDigits == 79)
            {
                twoDigits = 80;
            }
            return twoDigits * scale;
        }
    }

    /// <summary>
    /// One band of OctaveFreqs.
    /// </summary>
    public class OctaveFreq
    {
        public OctaveFreq(double frequency, bool isFullOctave)
        {
            Frequency = frequency;
            IsFullOctave = isFullOctave;
        }

        /// <summary>Nominal centre frequency (Hz), as the band is labelled.</summary>
        public double Frequency { get; }

        /// <summary>True for the bands that are also full octave bands.</summary>
        public bool IsFullOctave { get; }

        public override string ToString()
        {
            return Frequency >= 1000 ? string.Format("{0}k", Frequency / 1000) : Frequency.ToString();
        }
    }
}
