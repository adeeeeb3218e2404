/*
 * Turns SlmFileBuilder records into SlmRecord objects through a temporary .ldbin file, then checks
 * the numbers that report definitions compute from them. The community-noise test places edited,
 * excluded and deleted samples at chosen hours. It traces them through day, evening and night
 * sorting, the Ldn and Lden energy sums, G4's own helper and the exceedance totals. The statistics
 * test shows that a flagged sample is left out of percentiles, maxima and sample counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Core.ReportGen;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using Xunit;

namespace BrireTo.Tests.Records
{
    /// <summary>
    /// The SLM report sections G4's PrintSlmReportViewModel builds from a translated record.
    /// </summary>
    public class ReportDefinitionTests
    {
        /// <summary>
        /// Writes the record to a fresh temp file, translates it, returns the first record, and
        /// deletes the file in finally even when translation throws.
        /// </summary>
        private static SlmRecord Translate(SlmFileBuilder b)
        {
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, SlmFileBuilder.Ldbin(b.Record()));
                return new TranslateManager("report").TranslateSlmBinaryData(path).Item2[0];
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Community_noise_sorts_edited_samples_into_day_evening_and_night()
        {
            uint noon = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 0);
            // One-hour spacing matches the 3600 s sample period that MeasProps(19) yields. The
            // second tuple value is the sample action, with 1 on the deleted sample.
            var samples = new List<Tuple<uint, uint, float[]>>
            {
                Tuple.Create(noon, 0u, new[] { 60f }),                 // day
                Tuple.Create(noon + 8 * 3600, 0u, new[] { 57f }),      // 20:00, evening, +3 dB band
                Tuple.Create(noon + 11 * 3600, 0u, new[] { 60f }),     // 23:00, night
                Tuple.Create(noon + 15 * 3600, 0u, new[] { 90f }),     // 03:00, excluded
                Tuple.Create(noon + 16 * 3600, 1u, new[] { 90f }),     // deleted
            };
            var b = new SlmFileBuilder { Mode = (int)InstrumentMode.Ltd, StartTime = noon };
            // Day starts at 07:00, evening at 19:00 and night at 22:00 (seconds from midnight).
            // Meta's two bands cover sample 1 alone and sample 3 alone, the samples marked +3 dB
            // and excluded.
            b.MeasProps(19, day: 7 * 3600, evening: 19 * 3600, night: 22 * 3600, eveningPenalty: 5, nightPenalty: 10)
             .TimeHistory(0x12, new[] { "LAeq" }, samples)
             .Events(new[] { noon + 1f, 4f, 70f, 75f }, new[] { noon + 9f, 2f, 68f, 80f })
             .Meta("", "", "", "", Tuple.Create(1, 1, 0, 3f), Tuple.Create(3, 3, 1, 0f));
            SlmRecord rec = Translate(b);

            var cn = new CommunityNoiseDefinition(rec);

            // One sample each: 60 dB at noon, 57 + 3 dB at 20:00 and 60 dB at 23:00. The excluded
            // and deleted samples count in no period.
            Assert.Equal(new[] { 1, 1, 1 }, new[] { cn.DaySamples, cn.EveningSamples, cn.NightSamples });
            Assert.Equal(60, cn.Levening, 3);
            // Ldn treats the evening sample as day, so 60 dB gives 1e6. Night adds its 10 dB
            // penalty, so 60 + 10 gives 1e7.
            Assert.Equal(10 * Math.Log10((1e6 + 1e6 + 1e7) / 3), cn.Ldn, 3);
            // Lden adds the 5 dB evening penalty, so 60 + 5 dB becomes 1e6 × 10^0.5.
            Assert.Equal(10 * Math.Log10((1e6 + 1e6 * Math.Pow(10, 0.5) + 1e7) / 3), cn.Lden, 3);
            Assert.Equal(3600.0, rec.GetTimeHistorySamplePeriod());

            // G4's own helper sums the same samples as energies, per period.
            var sums = BrireTo.SelmeVex.G4.Helpers.CommunityNoise.GetCommunityNoise(rec, 0);
            // The helper's energies carry no penalties, so each period's 60 dB sample gives 1e6.
            Assert.Equal(new[] { 1e6, 1e6, 1e6 }, new[] { sums.Item1, sums.Item2, sums.Item3 }.Select(v => Math.Round(v)));
            Assert.Equal(3600.0, sums.Item6.Item2);

            var ex = new ExceedancesDefinition(rec);
            Assert.Equal(2, ex.Count);
            // The two events last 4 s and 2 s, a total of 6 s, and their highest level is 80.
            Assert.Equal(6.0, ex.TotalDuration, 3);
            Assert.Equal(80.0, ex.Lmax, 3);
            // The summary counts all five stored samples, deleted and excluded ones included.
            Assert.Equal(5, new SummaryDefinition(rec).TimeHistoryRecords);
        }

        [Fact]
        public void Statistics_and_metrics_count_only_valid_samples()
        {
            var samples = new List<Tuple<uint, uint, float[]>>();
            for (int i = 1; i <= 100; i++)
                samples.Add(Tuple.Create((uint)i, 0u, new[] { (float)i, 0f }));
            // Sample 101 has action 2 and a level of 200; the assertions show it is ignored
            // everywhere.
            samples.Add(Tuple.Create(101u, 2u, new[] { 200f, 0f }));
            var b = new SlmFileBuilder { Mode = (int)InstrumentMode.Ltd };
            b.MeasProps(5).TimeHistory(0x12, new[] { "LAeq", "LCeq" }, samples);
            SlmRecord rec = Translate(b);

            var stats = new StatisticsDefinition(rec);
            var metrics = new MetricsDefinition(rec);
            var any = new AnyDataDefinition(rec);

            // Over the 100 valid LAeq levels 1 to 100, the level exceeded 10 % of the time is 91
            // and the level exceeded 90 % of the time is 11.
            Assert.Equal(91, stats.Ln[10]);
            Assert.Equal(11, stats.Ln[90]);
            Assert.Equal(100, metrics.Lmax);
            Assert.Equal(100, metrics.Samples);
            Assert.Equal("LCeq", any.Items[1].Name);
            // LCeq is 0 in every sample, so its average is 0.
            Assert.Equal(0, any.Items[1].Average, 3);
        }
    }
}
