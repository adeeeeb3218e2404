/*
 * Feeds DataReducer.ZipAndDownsampleData one-second samples and checks the series it returns. A
 * long window is cut down to the point limit, and its first and last timestamps, a lone spike and
 * ascending x order survive. A short window is copied point for point, with levels above the range
 * limit turned into NaN gaps and the negated metric plotted as zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using Xunit;

namespace BrireTo.Tests.Charts
{
    /// <summary>
    /// The time-history downsampling that LDChartViewModel (navigator, 800 points) and LDChartView
    /// (one point per pixel) run over the record's samples. LDChartViewModel itself holds WPF brushes
    /// and cannot be loaded here, so DataReducer is called as they call it.
    /// </summary>
    public class DataReducerTests
    {
        private static readonly DateTime Start = new DateTime(2024, 3, 1, 8, 0, 0);

        /// <summary>
        /// Builds count points one second apart from Start, each with two metrics: the level at
        /// index 0 and its negation at index 1.
        /// </summary>
        private static List<TimeHistPointModel> Samples(int count, Func<int, double> level)
        {
            var data = new List<TimeHistPointModel>();
            for (int i = 0; i < count; i++)
            {
                var point = new TimeHistPointModel(2) { TimeStamp = Start.AddSeconds(i) };
                point.Metrics[0] = level(i);
                point.Metrics[1] = -level(i);
                data.Add(point);
            }
            return data;
        }

        [Fact]
        public void LongSeriesIsThinnedToThresholdKeepingEndsAndPeak()
        {
            // Every sample lies between 1.00 and 1.06 except index 6543 at 50, so the spike shows
            // in the output only if the thinning keeps extremes.
            var data = Samples(10000, i => i == 6543 ? 50.0 : 1.0 + (i % 7) * 0.01);

            IList<TimeHistDataPoint> plot = DataReducer.ZipAndDownsampleData(data, 800, 0, 0, data.Count, 100.0);

            Assert.Equal(800, plot.Count);
            Assert.Equal(Start, plot[0].xDateTime);
            Assert.Equal(Start.AddSeconds(9999), plot[plot.Count - 1].xDateTime);
            Assert.Contains(plot, p => p.xDateTime == Start.AddSeconds(6543) && p.yVal == 50.0);
            Assert.True(plot.Zip(plot.Skip(1), (a, b) => a.xVal < b.xVal).All(ordered => ordered));
        }

        [Fact]
        public void ShortWindowIsCopiedWithNegativesAtZeroAndOverRangeAsGaps()
        {
            var data = Samples(100, i => i == 25 ? 120.0 : i);

            // Samples 20 to 29 give ten points, fewer than 800, so each is copied. Sample 25 at
            // 120 exceeds 99.5 and becomes NaN at plot[5], while plot[4] keeps sample 24's level
            // of 24. The second call differs only in its third argument, and all its values come
            // out as 0.
            IList<TimeHistDataPoint> plot = DataReducer.ZipAndDownsampleData(data, 800, 0, 20, 30, 99.5);
            IList<TimeHistDataPoint> negative = DataReducer.ZipAndDownsampleData(data, 800, 1, 20, 30, 99.5);

            Assert.Equal(10, plot.Count);
            Assert.Equal(Start.AddSeconds(20), plot[0].xDateTime);
            Assert.Equal(Start.AddSeconds(29), plot[9].xDateTime);
            Assert.True(double.IsNaN(plot[5].yVal));
            Assert.Equal(24.0, plot[4].yVal);
            Assert.All(negative, p => Assert.Equal(0.0, p.yVal));
        }
    }
}
