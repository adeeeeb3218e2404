using BrireTo.SelmeVex.LDCommon.Core;

namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    /// <summary>
    /// An edit band over a time history: the first and last sample it covers (indices, both
    /// included), and its action with the offset (dB) the Offset action adds.
    /// </summary>
    public class EditBandInfo
    {
        public int Begin { get; set; }
        public int End { get; set; }
        public EditBandAction Action { get; set; }
        public double Offset { get; set; }
    }
}
