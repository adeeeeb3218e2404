using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The any-data section of an SLM report: for every metric of the time history, its
    /// equivalent (energy average), maximum and minimum over the samples as edited.
    /// </summary>
    public class AnyDataDefinition
    {
        public AnyDataDefinition(SlmRecord record)
        {
            var items = new List<AnyDataItem>();
            for (int m = 0; m < record.THMngr.MetricNames.Count; m++)
            {
                List<double> levels = ReportSamples.Valid(record, m).Select(s => s.Item2).ToList();
                items.Add(new AnyDataItem(
                    record.THMngr.MetricNames[m],
                    ReportSamples.EnergyAverage(levels),
                    levels.Count > 0 ? levels.Max() : SlmConstants.InvalidVal,
                    levels.Count > 0 ? levels.Min() : SlmConstants.InvalidVal));
            }
            Items = items;
        }

        public IList<AnyDataItem> Items { get; }
    }

    /// <summary>
    /// One time-history metric of AnyDataDefinition.
    /// </summary>
    public class AnyDataItem
    {
        public AnyDataItem(string name, double average, double max, double min)
        {
            Name = name;
            Average = average;
            Max = max;
            Min = min;
        }

        public string Name { get; }
        public double Average { get; }
        public double Max { get; }
        public double Min { get; }
    }
}
