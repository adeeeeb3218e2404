using System;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The community-noise section of an SLM report. The time-history samples (first metric, as
    /// edited) are sorted into day [DayTime, EveningTime), evening [EveningTime, NightTime) and
    /// night (the rest) by their time of day; Lday, Levening and Lnight are their energy
    /// averages, Ldn adds the night penalty to night samples, and Lden also the evening penalty to
    /// evening samples. A level with no samples is SlmConstants.InvalidVal.
    /// </summary>
    public class CommunityNoiseDefinition
    {
        public CommunityNoiseDefinition(SlmRecord record)
        {
            DayTime = record.DayTime;
            EveningTime = record.EveningTime;
            NightTime = record.NightTime;
            EveningPenalty = record.EveningPenalty;
            NightPenalty = record.NightPenalty;

            double day = 0, evening = 0, night = 0;
            foreach (var sample in ReportSamples.Valid(record, 0))
            {
                DateTime time = ReportSamples.ToDateTime(sample.Item1.TimeStamp);
                double seconds = time.TimeOfDay.TotalSeconds;
                double energy = Math.Pow(10, sample.Item2 / 10);
                if (seconds >= DayTime && seconds < EveningTime)
                {
                    day += energy;
                    DaySamples++;
                }
                else if (seconds >= EveningTime && seconds < NightTime)
                {
                    evening += energy;
                    EveningSamples++;
                }
                else
                {
                    night += energy;
                    NightSamples++;
                }
            }

            int all = DaySamples + EveningSamples + NightSamples;
            Lday = Level(day, DaySamples);
            Levening = Level(evening, EveningSamples);
            Lnight = Level(night, NightSamples);
            double nightWeight = Math.Pow(10, NightPenalty / 10);
            double eveningWeight = Math.Pow(10, EveningPenalty / 10);
            Ldn = Level(day + evening + night * nightWeight, all);
            Lden = Level(day + evening * eveningWeight + night * nightWeight, all);
        }

        public double DayTime { get; }
        public double EveningTime { get; }
        public double NightTime { get; }
        public double EveningPenalty { get; }
        public double NightPenalty { get; }

        public int DaySamples { get; }
        public int EveningSamples { get; }
        public int NightSamples { get; }

        public double Lday { get; }
        public double Levening { get; }
        public double Lnight { get; }
        public double Ldn { get; }
        public double Lden { get; }

        private static double Level(double energy, int count)
        {
            return count == 0 ? SlmConstants.InvalidVal : 10 * Math.Log10(energy / count);
        }
    }
}
