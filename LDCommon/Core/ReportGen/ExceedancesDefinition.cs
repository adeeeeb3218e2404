using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;

namespace BrireTo.SelmeVex.LDCommon.Core.ReportGen
{
    /// <summary>
    /// The exceedances section of an SLM report: the record's events, how many, how long in all,
    /// and the highest level reached.
    /// </summary>
    public class ExceedancesDefinition
    {
        public ExceedancesDefinition(SlmRecord record)
        {
            Events = record.Events.ToList();
            Count = Events.Count;
            TotalDuration = Events.Sum(e => (double)e.Duration);
            Lmax = Count > 0 ? Events.Max(e => (double)e.Lmax) : SlmConstants.InvalidVal;
        }

        public IList<EventRecord> Events { get; }
        public int Count { get; }

        /// <summary>Seconds.</summary>
        public double TotalDuration { get; }

        public double Lmax { get; }
    }
}
