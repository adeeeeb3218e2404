using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One time-history sample of an SLM record: when it was taken, whether it was marked
    /// deleted (Action other than 0), its metric values, and its 1/1 and 1/3 octave spectra when
    /// the time history keeps them.
    /// </summary>
    public class THRecord
    {
        /// <summary>Seconds since SlmConstants.Epoch.</summary>
        public uint TimeStamp { get; set; }

        /// <summary>0 for a valid sample; any other value marks it deleted.</summary>
        public int Action { get; set; }

        /// <summary>One value per TimeHistoryManager.MetricNames entry.</summary>
        public float[] THFloatVals { get; set; }

        public float[] Oba11Vals { get; set; }

        public float[] Oba13Vals { get; set; }
    }

    /// <summary>
    /// The time history of an SLM record: the names of the metrics each sample holds, and the
    /// samples.
    /// </summary>
    public class TimeHistoryManager
    {
        public IList<string> MetricNames { get; set; } = new List<string>();

        public List<THRecord> THRecs { get; set; } = new List<THRecord>();

        /// <summary>Number of 1/1 octave bands each sample holds (0: none).</summary>
        public int Oba11Bands { get; set; }

        /// <summary>Number of 1/3 octave bands each sample holds (0: none).</summary>
        public int Oba13Bands { get; set; }

        public int NumTHRecords => THRecs.Count;

        /// <summary>Number of 1/1 octave spectra in the time history.</summary>
        public int NumOba11Vals => Oba11Bands > 0 ? THRecs.Count : 0;

        /// <summary>Number of 1/3 octave spectra in the time history.</summary>
        public int NumOba13Vals => Oba13Bands > 0 ? THRecs.Count : 0;
    }

    /// <summary>
    /// An event (exceedance) of an SLM record.
    /// </summary>
    public class EventRecord
    {
        /// <summary>Start, seconds since SlmConstants.Epoch.</summary>
        public uint StartTime { get; set; }

        /// <summary>Seconds.</summary>
        public float Duration { get; set; }

        public float Leq { get; set; }

        public float Lmax { get; set; }
    }

    /// <summary>
    /// An overload of the meter's input during an SLM record.
    /// </summary>
    public class OverloadRecord
    {
        /// <summary>Seconds since SlmConstants.Epoch.</summary>
        public uint TimeStamp { get; set; }

        /// <summary>Seconds.</summary>
        public float Duration { get; set; }
    }

    /// <summary>
    /// An overall result of an SLM record (for example LAeq), by name.
    /// </summary>
    public class SlmMetric
    {
        public SlmMetric(string name, float value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public float Value { get; }
    }

    /// <summary>
    /// The session log of an SLM record: the sound recordings made during it.
    /// </summary>
    public class SessionLog
    {
        public IList<SoundRecord> AudioData { get; } = new List<SoundRecord>();
    }
}
