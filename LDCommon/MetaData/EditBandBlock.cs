using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.MetaData
{
    /// <summary>
    /// The edit bands of a time history, keyed and ordered by their first sample.
    /// </summary>
    public class EditBandBlock
    {
        public SortedDictionary<int, EditBandInfo> EditBands { get; } = new SortedDictionary<int, EditBandInfo>();

        /// <summary>
        /// Adds a band, or replaces the band that starts at the same sample.
        /// </summary>
        public void Add(EditBandInfo band)
        {
            EditBands[band.Begin] = band;
        }
    }
}
