using System;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// One HVM time-history interval: its time stamp and the RMS and peak levels of each axis and of
    /// their vector sum.
    /// </summary>
    public class H1IntervalData
    {
        public DateTime TimeStamp { get; set; }

        public double RmsX { get; set; }
        public double RmsY { get; set; }
        public double RmsZ { get; set; }
        public double RmsSum { get; set; }

        public double PeakX { get; set; }
        public double PeakY { get; set; }
        public double PeakZ { get; set; }
        public double PeakSum { get; set; }

        /// <summary>
        /// The eight levels in the order the time-history chart plots them and the Time History
        /// sheet holds them: RMS then peak of X, Y, Z and their sum.
        /// </summary>
        public double[] GetLevels()
        {
            return new[] { RmsX, PeakX, RmsY, PeakY, RmsZ, PeakZ, RmsSum, PeakSum };
        }
    }

    /// <summary>
    /// An HVM200 interval that also carries its octave-band spectra: 13 full-octave and 39
    /// third-octave bins, lowest band first.
    /// </summary>
    public class H2IntervalData : H1IntervalData
    {
        public List<H2ObaBin> FullOba { get; set; } = new List<H2ObaBin>();
        public List<H2ObaBin> ThirdOba { get; set; } = new List<H2ObaBin>();
    }

    /// <summary>
    /// The levels of one octave band. MelvaNia walks these properties by reflection, in this order,
    /// to fill its eight heat maps (X, Y, Z, Sum; each RMS then Peak), so this class holds exactly
    /// these eight float properties and no other public property.
    /// </summary>
    public class H2ObaBin
    {
        public float RmsX { get; set; }
        public float PeakX { get; set; }
        public float RmsY { get; set; }
        public float PeakY { get; set; }
        public float RmsZ { get; set; }
        public float PeakZ { get; set; }
        public float RmsSum { get; set; }
        public float PeakSum { get; set; }
    }
}
