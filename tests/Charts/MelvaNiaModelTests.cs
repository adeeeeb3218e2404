/*
 * Calls non-public steps of MelvaNiaModel through reflection. CompressData merges runs of
 * intervals, ColorFromHSV and WriteColumnOfBitmap turn band levels into palette pixels, and
 * FindIndexOfValue finds an interval by time. Interval builds an H2IntervalData with 13 FullOba
 * bins whose RmsX rises by one per bin from the given level and whose PeakSum is twice that level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.MelvaNia.Models;
using Xunit;

namespace BrireTo.Tests.Charts
{
    /// <summary>
    /// The heat map's data compression, colour mapping and time search. G4 reaches them through
    /// DrawHeatmaps and CreateSingleObaHeatMap, which build a MelvaNiaViewModel (it holds WPF
    /// brushes and a Grid and cannot be loaded here), so the model's own steps are called directly.
    /// </summary>
    public class MelvaNiaModelTests
    {
        private static readonly DateTime Start = new DateTime(2024, 3, 1, 8, 0, 0);
        private readonly MelvaNiaModel model = new MelvaNiaModel();

        /// <summary>
        /// Looks a method up by name, instance or static, and passes the shared model only to
        /// instance methods.
        /// </summary>
        private object Call(string name, params object[] args)
        {
            MethodInfo method = typeof(MelvaNiaModel).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return method.Invoke(method.IsStatic ? null : model, args);
        }

        private static H2IntervalData Interval(int second, float level)
        {
            var interval = new H2IntervalData { TimeStamp = Start.AddSeconds(second).AddMilliseconds(400) };
            for (int i = 0; i < 13; i++)
                interval.FullOba.Add(new H2ObaBin { RmsX = level + i, PeakSum = level * 2 });
            return interval;
        }

        [Fact]
        public void CompressionKeepsEachGroupsBandMaximaAndDropsTheRemainder()
        {
            var data = new List<H1IntervalData> { Interval(0, 3), Interval(1, 7), Interval(2, 5), Interval(3, 1), Interval(4, 9) };

            // Five intervals in groups of 2 form (3,7) and (5,1), and the trailing 9 is dropped.
            // Bin 12 of the first group keeps max(3+12, 7+12) = 19, and its bin 0 PeakSum keeps
            // max(6, 14) = 14. The second group's bin 0 keeps 5, and the merged interval also
            // carries 39 ThirdOba bins.
            var compressed = (List<H1IntervalData>)Call("CompressData", data, ObaBandwidth.Full, 2);

            Assert.Equal(2, compressed.Count);
            var first = (H2IntervalData)compressed[0];
            var second = (H2IntervalData)compressed[1];
            Assert.Equal(13, first.FullOba.Count);
            Assert.Equal(7 + 12, first.FullOba[12].RmsX);
            Assert.Equal(14, first.FullOba[0].PeakSum);
            Assert.Equal(5, second.FullOba[0].RmsX);
            Assert.Equal(39, first.ThirdOba.Count);
        }

        [Fact]
        public void LevelsMapOntoTheBlueToRedPaletteBottomBandFirst()
        {
            Assert.Equal(Color.FromArgb(255, 64, 80, 255), (Color)Call("ColorFromHSV", 235.0, .75, 1.0));
            Assert.Equal(Color.FromArgb(255, 255, 67, 64), (Color)Call("ColorFromHSV", 1.0, .75, 1.0));

            var palette = (List<Color>)typeof(MelvaNiaModel).GetField("colorPalette", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(model);
            Bitmap[] bitmaps = Enumerable.Range(0, 8).Select(_ => new Bitmap(2, 3)).ToArray();
            double min = 10, max = 57;
            // With min 10 and max 57, each of the eight bitmaps maps a level L to (L - 10) *
            // palette.Count / 47 in the palette.
            double[] multiplier = Enumerable.Repeat(palette.Count / (max - min), 8).ToArray();
            double[] offset = Enumerable.Repeat(min, 8).ToArray();
            var column = new List<H2ObaBin>
            {
                new H2ObaBin { RmsX = 10, PeakX = 33 },
                new H2ObaBin { RmsX = 57, PeakX = 80 },
                new H2ObaBin { RmsX = 2 }
            };

            // Column 1 goes into x=1 of each 2x3 bitmap, with the first bin on the bottom row,
            // y=2. Bitmap 0 takes RmsX: 10 maps to palette[0], 57 to palette[234], and 2, below
            // min, is held at palette[0]. Bitmap 1 takes PeakX: 33, 23/47 of the way up, gives
            // 115, and 80, above max, is held at 234.
            Call("WriteColumnOfBitmap", palette, bitmaps, multiplier, offset, 1, column);

            Assert.Equal(palette[0].ToArgb(), bitmaps[0].GetPixel(1, 2).ToArgb());
            Assert.Equal(palette[234].ToArgb(), bitmaps[0].GetPixel(1, 1).ToArgb());
            Assert.Equal(palette[0].ToArgb(), bitmaps[0].GetPixel(1, 0).ToArgb());
            Assert.Equal(palette[115].ToArgb(), bitmaps[1].GetPixel(1, 2).ToArgb());
            Assert.Equal(palette[234].ToArgb(), bitmaps[1].GetPixel(1, 1).ToArgb());
        }

        [Fact]
        public void TimeSearchFindsTheIntervalOfAWholeSecond()
        {
            var data = new List<H1IntervalData> { Interval(0, 1), Interval(2, 1), Interval(4, 1) };

            // The intervals are stamped 0.4 s, 2.4 s and 4.4 s. A time before the first gives 0,
            // and 1.9 s still gives 0. Exactly 2 s already gives 1 although that stamp is 2.4 s,
            // and times past the last give 2.
            Assert.Equal(0, Call("FindIndexOfValue", data, Start.AddSeconds(-5), 0));
            Assert.Equal(0, Call("FindIndexOfValue", data, Start.AddSeconds(1.9), 0));
            Assert.Equal(1, Call("FindIndexOfValue", data, Start.AddSeconds(2), 0));
            Assert.Equal(2, Call("FindIndexOfValue", data, Start.AddSeconds(4.1), 0));
            Assert.Equal(2, Call("FindIndexOfValue", data, Start.AddHours(1), 0));
        }
    }
}
