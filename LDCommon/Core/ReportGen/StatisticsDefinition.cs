using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The statistics section of an SLM report: the levels Ln exceeded during n % of the time
    /// history (first metric, as edited).
    /// </summary>
    public class StatisticsDefinition
    {
        public static readonly int[] Percents = { 1, 5, 10, 50, 90, 95, 99 };

        public StatisticsDefinition(SlmRecord record)
        {
            List<double> levels = ReportSamples.Valid(record, 0).Select(s => s.Item2).OrderByDescending(l => l).ToList();
            var ln = new Dictionary<int, double>();
            foreach (int n in Percents)
            {
                // The n % highest samples lie above Ln, so Ln is the last of them.
                int index = (int)Math.Ceiling(n / 100.0 * levels.Count) - 1;
                ln[n] = levels.Count == 0 ? SlmConstants.InvalidVal : levels[Math.Max(0, index)];
            }
            Ln = ln;
        }

        /// <summary>Ln by n.</summary>
        public IDictionary<int, double> Ln { get; }
    }
}
