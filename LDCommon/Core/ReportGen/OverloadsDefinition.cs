using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The overloads section of an SLM report: the record's overloads, how many and how long in
    /// all.
    /// </summary>
    public class OverloadsDefinition
    {
        public OverloadsDefinition(SlmRecord record)
        {
            Overloads = record.Overloads.ToList();
            Count = Overloads.Count;
            TotalDuration = Overloads.Sum(o => (double)o.Duration);
        }

        public IList<OverloadRecord> Overloads { get; }
        public int Count { get; }

        /// <summary>Seconds.</summary>
        public double TotalDuration { get; }
    }
}
