using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.MetaData;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The time-history samples a report counts: samples not marked deleted and not inside an
    /// Exclude edit band, with the offset of the Offset band they fall in added.
    /// </summary>
    internal static class ReportSamples
    {
        public static IEnumerable<Tuple<THRecord, double>> Valid(SlmRecord rec, int metricIdx)
        {
            IList<EditBandInfo> bands = rec.MetaRec?.EditBandBlock?.EditBands.Values.ToList() ?? new List<EditBandInfo>();
            for (int i = 0; i < rec.THMngr.NumTHRecords; i++)
            {
                THRecord sample = rec.THMngr.THRecs[i];
                if (sample.Action != 0 || sample.THFloatVals == null || metricIdx >= sample.THFloatVals.Length)
                {
                    continue;
                }
                EditBandInfo band = bands.FirstOrDefault(b => i >= b.Begin && i <= b.End);
                if (band != null && band.Action == EditBandAction.Exclude)
                {
                    continue;
                }
                double offset = band != null ? band.Offset : 0;
                yield return Tuple.Create(sample, sample.THFloatVals[metricIdx] + offset);
            }
        }

        /// <summary>Energy average of levels (dB); InvalidVal when there are none.</summary>
        public static double EnergyAverage(IEnumerable<double> levels)
        {
            double sum = 0;
            int count = 0;
            foreach (double level in levels)
            {
                sum += Math.Pow(10, level / 10);
                count++;
            }
            return count == 0 ? SlmConstants.InvalidVal : 10 * Math.Log10(sum / count);
        }

        public static DateTime ToDateTime(uint secondsSinceEpoch)
        {
            return SlmConstants.Epoch.AddSeconds(secondsSinceEpoch);
        }
    }
}
