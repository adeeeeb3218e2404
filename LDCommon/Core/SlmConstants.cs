using System;

namespace BrireTo.SelmeVex.LDCommon.Core
{
    /// <summary>
    /// Constants shared by the meter code: time base, limits and band counts.
    /// </summary>
    public partial class SlmConstants
    {
        /// <summary>Time stamps of the meters and of the AudCal database count from here (UTC).</summary>
        public static DateTime Epoch { get; } = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Marks a value that was not measured or could not be read.</summary>
        public const float InvalidVal = -999.0f;

        /// <summary>Largest plausible level (dB).</summary>
        public const float MaxdB = 200.0f;

        /// <summary>Largest plausible calibration scale factor.</summary>
        public const float MaxCalScale = 100.0f;

        /// <summary>Data rows of an Excel sheet (one row is the header).</summary>
        public const int MaxExcelRows = 1048575;

        public const uint MicroPerSecond = 1000000;
        public const int MilliPerSecond = 1000;
        public const int SecondsPerMinute = 60;

        /// <summary>Full octave bands 8 Hz .. 16 kHz.</summary>
        public const int FullOctaveBins = 12;

        /// <summary>Third octave bands 6.3 Hz .. 20 kHz.</summary>
        public const int ThirdOctaveBins = 36;

        /// <summary>Calibration types kept in a meter's calibration history.</summary>
        public const int CalTypes = 2;

        /// <summary>Calibration history entries kept per calibration type.</summary>
        public const int CalHists = 10;

        /// <summary>FFT frequency span (Hz) by the meter's span setting.</summary>
        public static int[] FftFreqSpanLookup { get; } = { 20000, 10000, 5000, 2500, 1250, 625 };

        /// <summary>FFT lines by the meter's lines setting.</summary>
        public static int[] FftLinesLookup { get; } = { 100, 200, 400, 800, 1600, 3200, 6400 };

        /// <summary>
        /// The value a lookup table holds for a setting; a setting outside the table gives its own number.
        /// </summary>
        public static int GetGenericIntValue(int[] lookup, int index)
        {
            if (lookup != null && index >= 0 && index < lookup.Length)
            {
                return lookup[index];
            }
            return index;
        }
    }
}
