using System.Globalization;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    public partial class SlmConstants
    {
        /// <summary>Nominal centre frequencies (Hz) of the full octave bands, 8 Hz .. 16 kHz.</summary>
        private static readonly double[] FullOctaveCentres =
        {
            8, 16, 31.5, 63, 125, 250, 500, 1000, 2000, 4000, 8000, 16000
        };

        /// <summary>Nominal centre frequencies (Hz) of the third octave bands, 6.3 Hz .. 20 kHz.</summary>
        private static readonly double[] ThirdOctaveCentres =
        {
            6.3, 8, 10, 12.5, 16, 20, 25, 31.5, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800,
            1000, 1250, 1600, 2000, 2500, 3150, 4000, 5000, 6300, 8000, 10000, 12500, 16000, 20000
        };

        /// <summary>
        /// The nominal centre frequency of an OBA bin as a label: in LD nomenclature kilohertz are
        /// written with a "k" ("31.5", "1k", "12.5k"). withUnits appends " Hz". A bin outside the
        /// bandwidth's bands gives an empty label.
        /// </summary>
        public static string GetObaFrequencyLabel(ObaBandwidth bandwidth, int bin, LabelFormat format, bool withUnits)
        {
            double[] centres = bandwidth == ObaBandwidth.FullOctave ? FullOctaveCentres : ThirdOctaveCentres;
            if (bin < 0 || bin >= centres.Length)
            {
                return string.Empty;
            }
            double frequency = centres[bin];
            string label = (format == LabelFormat.LDNomenclature && frequency >= 1000)
                ? (frequency / 1000).ToString("0.##", CultureInfo.InvariantCulture) + "k"
                : frequency.ToString("0.##", CultureInfo.InvariantCulture);
            return withUnits ? label + " Hz" : label;
        }
    }
}
