using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace BrireTo.Modules.VelbeLix
{
    /// <summary>
    /// Id generation, the maps from the legacy layout to the new one, and the reference tables
    /// the hearing level conversion reads.
    /// </summary>
    public partial class AuditImport : IDisposable
    {
        #region Ids and State
        private static readonly Random Rand = new Random();

        /// <summary>
        /// Top 16 bits of every id this import creates. Each import run draws its own token.
        /// </summary>
        private long KeyToken { get; }

        /// <summary>
        /// Low 48 bits of the last id created. It starts at the current Unix time in milliseconds,
        /// so a later run with the same token still starts above the ids of an earlier one.
        /// </summary>
        private long KeyBase { get; set; }

        /// <summary>
        /// Id of the "BrireTo" manufacturer row, found or added when the import starts.
        /// </summary>
        private long BrireToManId { get; set; }

        private bool isDisposed;

        /// <summary>
        /// The legacy AUDit database and the tables read from it.
        /// </summary>
        private OleDbConnection AUDitDB { get; set; }
        private DataSet AUDitDS { get; set; }

        /// <summary>
        /// Transducer and receiver set of each legacy transducer slot of the test being imported.
        /// Cleared before each test.
        /// </summary>
        private readonly Dictionary<LegacyTransducerType, TransducerReceiverSetIdPair> _transReceiverSetMap = new Dictionary<LegacyTransducerType, TransducerReceiverSetIdPair>();

        public AuditImport()
        {
            KeyToken = Rand.Next(1, 0x10000);
            KeyBase = (long)(DateTime.UtcNow - SelmeVex.LDCommon.Core.SlmConstants.Epoch).TotalMilliseconds;
        }
        #endregion

        #region Legacy Layout Maps
        /// <summary>
        /// Legacy transducer slot (LegacyTransducerType) to the new transducer type
        /// (DataAccess.TransducerType), the column of the converted test results.
        /// </summary>
        private static readonly int[] _transTypeMap =
        {
            (int)DataAccess.TransducerType.SupraAural,   // LegacyTransducerType.SupraAural
            (int)DataAccess.TransducerType.Vibrator,     // LegacyTransducerType.Vibrator
            (int)DataAccess.TransducerType.Speaker,      // LegacyTransducerType.Speaker
            (int)DataAccess.TransducerType.Insert,       // LegacyTransducerType.Insert
            (int)DataAccess.TransducerType.CircumAural   // LegacyTransducerType.CircumAural
        };

        /// <summary>
        /// Legacy test row (LegacyTestType) to the new test row (TestType).
        /// </summary>
        private static readonly int[] _testTypeMap =
        {
            (int)TestType.HearingLevel,
            (int)TestType.Frequency,
            (int)TestType.Linearity,
            (int)TestType.HarmonicDistortion,
            (int)TestType.Pulse,
            (int)TestType.CrossTalk,
            (int)TestType.FrequencyModulation,
            (int)TestType.NarrowBandLevel,
            (int)TestType.BroadBandNoise,
            (int)TestType.Speech,
            (int)TestType.SpeechDistortion,
            (int)TestType.FrequencyResponse,
            (int)TestType.MaskLinearity,
            (int)TestType.MicrophoneFrequencyResponse
        };

        /// <summary>
        /// Which legacy transducer slots (columns: SupraAural, Vibrator, Speaker, Insert,
        /// CircumAural) a legacy test row (LegacyTestType) can hold results for.
        /// </summary>
        private static readonly bool[,] LegacyTestTransducerMatrix = new bool[AuditConstants.NUMAUDTESTS, (int)LegacyTransducerType.Count]
        {
            { true,  true,  true,  true,  true  },  // HearingLevel
            { true,  true,  true,  true,  true  },  // Frequency
            { true,  true,  true,  true,  true  },  // Linearity
            { true,  true,  true,  true,  true  },  // HarmonicDistortion
            { true,  false, false, true,  true  },  // Pulse
            { true,  false, false, true,  true  },  // CrossTalk
            { true,  false, true,  true,  true  },  // FrequencyModulation
            { true,  true,  true,  true,  true  },  // NarrowBandLevel
            { true,  true,  true,  true,  true  },  // BroadBandNoise
            { true,  true,  true,  true,  true  },  // Speech
            { true,  true,  true,  true,  true  },  // SpeechDistortion
            { true,  false, true,  true,  true  },  // FrequencyResponse
            { true,  true,  true,  true,  true  },  // MaskLinearity
            { false, false, true,  false, false },  // MicrophoneFrequencyResponse
            { false, false, false, false, false },  // DisplayRETSPLMessage
            { false, false, false, false, false }   // unused
        };
        #endregion

        #region Reference Tables
        /// <summary>
        /// Broad band and speech levels are rated 12.5 dB below the tone RETSPL.
        /// </summary>
        private const float BroadBandAdjustment = 12.5f;

        /// <summary>
        /// Linearity levels of the new layout (-10 to 140 dB in 1 dB steps); the legacy levels
        /// start LinearityNoiseFloorOffset entries in.
        /// </summary>
        private const int LinearityLevels = 151;
        private const int LinearityNoiseFloorOffset = 10;

        /// <summary>
        /// Samples per row of the legacy broad band FFT (3 rows of 401 in BroadBandData.FFTData).
        /// </summary>
        private const int LegacyFftSamples = 401;

        /// <summary>
        /// The audiometric frequencies (Hz) in FreqIndex order.
        /// </summary>
        private static readonly float[] AudFrequencies =
        {
            31.5f, 63f, 125f, 160f, 200f, 250f, 315f, 400f, 500f, 630f, 750f, 800f, 1000f, 1250f, 1500f, 1600f, 2000f,
            2500f, 3000f, 3150f, 4000f, 5000f, 6000f, 6300f, 8000f, 9000f, 10000f, 11000f, 11200f, 12000f, 12500f,
            13000f, 14000f, 15000f, 16000f, 17000f, 18000f, 19000f, 20000f
        };

        /// <summary>
        /// Bone conduction RETFL (dB re 1 µN), vibrator on the mastoid, by FreqIndex.
        /// </summary>
        private static readonly float[] AnsiMastoidRef = ByFrequency(
            (FreqIndex.F250, 67.0f), (FreqIndex.F315, 64.0f), (FreqIndex.F400, 61.0f), (FreqIndex.F500, 58.0f),
            (FreqIndex.F630, 52.5f), (FreqIndex.F750, 48.5f), (FreqIndex.F800, 47.0f), (FreqIndex.F1000, 42.5f),
            (FreqIndex.F1250, 39.0f), (FreqIndex.F1500, 36.5f), (FreqIndex.F1600, 35.5f), (FreqIndex.F2000, 31.0f),
            (FreqIndex.F2500, 29.5f), (FreqIndex.F3000, 30.0f), (FreqIndex.F3150, 31.0f), (FreqIndex.F4000, 35.5f),
            (FreqIndex.F5000, 40.0f), (FreqIndex.F6000, 40.0f), (FreqIndex.F6300, 40.0f), (FreqIndex.F8000, 40.0f));

        /// <summary>
        /// Bone conduction RETFL (dB re 1 µN), vibrator on the forehead, by FreqIndex.
        /// </summary>
        private static readonly float[] AnsiForeheadRef = ByFrequency(
            (FreqIndex.F250, 79.0f), (FreqIndex.F315, 76.0f), (FreqIndex.F400, 71.0f), (FreqIndex.F500, 72.0f),
            (FreqIndex.F630, 66.5f), (FreqIndex.F750, 61.5f), (FreqIndex.F800, 59.0f), (FreqIndex.F1000, 51.0f),
            (FreqIndex.F1250, 49.0f), (FreqIndex.F1500, 47.5f), (FreqIndex.F1600, 46.5f), (FreqIndex.F2000, 42.5f),
            (FreqIndex.F2500, 41.5f), (FreqIndex.F3000, 42.0f), (FreqIndex.F3150, 42.5f), (FreqIndex.F4000, 43.5f),
            (FreqIndex.F5000, 51.0f), (FreqIndex.F6000, 51.0f), (FreqIndex.F6300, 50.0f), (FreqIndex.F8000, 50.0f));

        /// <summary>
        /// Sound field RETSPL (dB), binaural listening, frontal incidence.
        /// </summary>
        private static readonly (FreqIndex freq, float value)[] BinauralValues =
        {
            (FreqIndex.F31_5, 59.5f), (FreqIndex.F63, 37.5f), (FreqIndex.F120, 22.0f), (FreqIndex.F160, 18.0f),
            (FreqIndex.F200, 14.5f), (FreqIndex.F250, 11.0f), (FreqIndex.F315, 8.5f), (FreqIndex.F400, 6.0f),
            (FreqIndex.F500, 4.0f), (FreqIndex.F630, 2.5f), (FreqIndex.F750, 2.0f), (FreqIndex.F800, 1.5f),
            (FreqIndex.F1000, 2.0f), (FreqIndex.F1250, 1.5f), (FreqIndex.F1500, 0.5f), (FreqIndex.F1600, 0.0f),
            (FreqIndex.F2000, -1.5f), (FreqIndex.F2500, -4.0f), (FreqIndex.F3000, -6.0f), (FreqIndex.F3150, -6.5f),
            (FreqIndex.F4000, -6.5f), (FreqIndex.F5000, -3.0f), (FreqIndex.F6000, 2.5f), (FreqIndex.F6300, 4.0f),
            (FreqIndex.F8000, 11.5f), (FreqIndex.F9000, 13.5f), (FreqIndex.F10000, 13.5f), (FreqIndex.F11200, 12.0f),
            (FreqIndex.F12500, 11.0f), (FreqIndex.F14000, 16.0f), (FreqIndex.F16000, 43.0f)
        };

        private static readonly float[] BinauralRef = ByFrequency(BinauralValues);

        /// <summary>
        /// Monaural listening needs 2 dB more than binaural at frontal (0°) incidence.
        /// </summary>
        private static readonly float[] Mono0Ref = ByFrequency(BinauralValues.Select(v => (v.freq, v.value + 2.0f)).ToArray());

        /// <summary>
        /// Sound field RETSPL (dB), monaural listening, 45° incidence, by FreqIndex.
        /// </summary>
        private static readonly float[] Mono45Ref = ByFrequency(
            (FreqIndex.F120, 21.5f), (FreqIndex.F160, 17.5f), (FreqIndex.F200, 13.0f), (FreqIndex.F250, 9.0f),
            (FreqIndex.F315, 5.5f), (FreqIndex.F400, 3.0f), (FreqIndex.F500, 1.0f), (FreqIndex.F630, -1.0f),
            (FreqIndex.F750, -1.5f), (FreqIndex.F800, -1.5f), (FreqIndex.F1000, -1.0f), (FreqIndex.F1250, -1.5f),
            (FreqIndex.F1500, -2.5f), (FreqIndex.F1600, -3.0f), (FreqIndex.F2000, -4.5f), (FreqIndex.F2500, -7.5f),
            (FreqIndex.F3000, -9.0f), (FreqIndex.F3150, -9.0f), (FreqIndex.F4000, -8.0f), (FreqIndex.F5000, -5.5f),
            (FreqIndex.F6000, -1.5f), (FreqIndex.F6300, 0.0f), (FreqIndex.F8000, 8.5f));

        /// <summary>
        /// Sound field RETSPL (dB), monaural listening, 90° (side) incidence, by FreqIndex.
        /// </summary>
        private static readonly float[] Mono90Ref = ByFrequency(
            (FreqIndex.F120, 20.5f), (FreqIndex.F160, 16.0f), (FreqIndex.F200, 11.5f), (FreqIndex.F250, 8.0f),
            (FreqIndex.F315, 4.0f), (FreqIndex.F400, 1.5f), (FreqIndex.F500, -0.5f), (FreqIndex.F630, -2.5f),
            (FreqIndex.F750, -3.0f), (FreqIndex.F800, -3.0f), (FreqIndex.F1000, -2.5f), (FreqIndex.F1250, -3.5f),
            (FreqIndex.F1500, -5.5f), (FreqIndex.F1600, -6.0f), (FreqIndex.F2000, -8.0f), (FreqIndex.F2500, -11.5f),
            (FreqIndex.F3000, -13.0f), (FreqIndex.F3150, -13.0f), (FreqIndex.F4000, -10.0f), (FreqIndex.F5000, -6.0f),
            (FreqIndex.F6000, -4.0f), (FreqIndex.F6300, -2.0f), (FreqIndex.F8000, 3.5f));

        /// <summary>
        /// Narrow band masking: the band level correction (dB) added to the tone RETSPL, by FreqIndex.
        /// </summary>
        private static readonly float[] NarrowBandCorrections = ByFrequency(
            (FreqIndex.F120, 4f), (FreqIndex.F160, 4f), (FreqIndex.F200, 4f), (FreqIndex.F250, 4f), (FreqIndex.F315, 4f),
            (FreqIndex.F400, 5f), (FreqIndex.F500, 5f), (FreqIndex.F630, 5f), (FreqIndex.F750, 5f), (FreqIndex.F800, 5f),
            (FreqIndex.F1000, 6f), (FreqIndex.F1250, 6f), (FreqIndex.F1500, 6f), (FreqIndex.F1600, 6f), (FreqIndex.F2000, 6f),
            (FreqIndex.F2500, 6f), (FreqIndex.F3000, 6f), (FreqIndex.F3150, 6f), (FreqIndex.F4000, 5f), (FreqIndex.F5000, 5f),
            (FreqIndex.F6000, 5f), (FreqIndex.F6300, 5f), (FreqIndex.F8000, 5f));

        /// <summary>
        /// A table with one entry per FreqIndex; frequencies not given stay 0.
        /// </summary>
        private static float[] ByFrequency(params (FreqIndex freq, float value)[] values)
        {
            float[] table = new float[(int)FreqIndex.Count];
            foreach (var v in values)
            {
                table[(int)v.freq] = v.value;
            }
            return table;
        }

        /// <summary>
        /// Stores a [rows, columns] array row after row as bytes.
        /// </summary>
        private byte[] PrepareMultiDimArray(float[,] values, int rows, int columns)
        {
            float[] flat = new float[rows * columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    flat[(i * columns) + j] = values[i, j];
                }
            }
            return flat.ToByteArray();
        }
        #endregion
    }
}
