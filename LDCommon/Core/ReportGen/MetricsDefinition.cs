using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The metrics section of an SLM report: the record's overall results, and the equivalent,
    /// maximum and minimum level of its time history (first metric) as edited.
    /// </summary>
    public class MetricsDefinition
    {
        public MetricsDefinition(SlmRecord record)
        {
            Overall = record.Metrics.ToList();
            List<double> levels = ReportSamples.Valid(record, 0).Select(s => s.Item2).ToList();
            MetricName = record.THMngr.MetricNames.Count > 0 ? record.THMngr.MetricNames[0] : string.Empty;
            Leq = ReportSamples.EnergyAverage(levels);
            Lmax = levels.Count > 0 ? levels.Max() : SlmConstants.InvalidVal;
            Lmin = levels.Count > 0 ? levels.Min() : SlmConstants.InvalidVal;
            Samples = levels.Count;
        }

        public IList<SlmMetric> Overall { get; }

        /// <summary>Name of the time-history metric Leq, Lmax and Lmin are taken from.</summary>
        public string MetricName { get; }

        public double Leq { get; }
        public double Lmax { get; }
        public double Lmin { get; }

        /// <summary>Time-history samples counted.</summary>
        public int Samples { get; }
    }
}
