using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// A line to draw over a spectrum: frequencies and the levels at them, pair by pair.
    /// </summary>
    public class TonePlot
    {
        public TonePlot(IList<float> frqs, IList<float> vals)
        {
            Frqs = frqs;
            Vals = vals;
        }

        public IList<float> Frqs { get; }
        public IList<float> Vals { get; }
    }
}
