using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// The series a record's time history can be charted as.
    /// </summary>
    public static class TimeHistoryOptions
    {
        /// <summary>
        /// One TH item per time-history metric, then, with includeOba, one OBA_11 and one OBA_13
        /// item when the samples hold those spectra.
        /// </summary>
        public static List<THItemInfo> BuildTHItemInfoList(SlmRecord record, bool includeOba)
        {
            var items = new List<THItemInfo>();
            TimeHistoryManager th = record.THMngr;
            for (int i = 0; i < th.MetricNames.Count; i++)
            {
                items.Add(new THItemInfo(THOptionType.TH, th.MetricNames[i], i));
            }
            if (includeOba)
            {
                if (th.Oba11Bands > 0)
                {
                    items.Add(new THItemInfo(THOptionType.OBA_11, "1/1 Octave", 0));
                }
                if (th.Oba13Bands > 0)
                {
                    items.Add(new THItemInfo(THOptionType.OBA_13, "1/3 Octave", 0));
                }
            }
            return items;
        }
    }

    /// <summary>
    /// A series of TimeHistoryOptions: its kind, its name, and for a metric its index in
    /// THRecord.THFloatVals.
    /// </summary>
    public class THItemInfo
    {
        public THItemInfo(THOptionType type, string name, int index)
        {
            this.type = type;
            Name = name;
            Index = index;
        }

        public THOptionType type { get; }
        public string Name { get; }
        public int Index { get; }
    }
}
