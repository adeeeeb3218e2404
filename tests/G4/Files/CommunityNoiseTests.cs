/*
 * Exercises the branches of CommunityNoise.GetCommunityNoise that tests/Records leaves out. Record
 * writes an LTD record to a temp file and reads it back through TranslateManager. The record has
 * three samples an hour apart, with levels 0 and 50 for LAeq and LCeq, and the edit bands passed
 * in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using BrireTo.Tests.Records;
using Xunit;

namespace BrireTo.Tests.G4.Files
{
    /// <summary>
    /// The branches of G4's community-noise sums that tests/Records doesn't reach: the
    /// metric chosen, samples after the last edit band, and a record without edit bands.
    /// </summary>
    public class CommunityNoiseTests
    {
        /// <summary>
        /// The temp file is deleted in finally, even if translation throws.
        /// </summary>
        private static SlmRecord Record(params Tuple<int, int, int, float>[] bands)
        {
            uint noon = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 0);
            var samples = new List<Tuple<uint, uint, float[]>>
            {
                Tuple.Create(noon, 0u, new[] { 0f, 50f }),
                Tuple.Create(noon + 3600, 0u, new[] { 0f, 50f }),
                Tuple.Create(noon + 7200, 0u, new[] { 0f, 50f }),
            };
            var b = new SlmFileBuilder { Mode = (int)InstrumentMode.Ltd, StartTime = noon };
            b.MeasProps(19).TimeHistory(0x12, new[] { "LAeq", "LCeq" }, samples).Meta("", "", "", "", bands);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, SlmFileBuilder.Ldbin(b.Record()));
                return new TranslateManager("community noise").TranslateSlmBinaryData(path).Item2[0];
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void Samples_after_the_last_band_get_no_offset_and_a_record_without_bands_is_refused()
        {
            var sums = CommunityNoise.GetCommunityNoise(Record(Tuple.Create(0, 1, 0, 10f)), 1);

            // With metric 1 at 50 dB, 2e6 + 1e5 is two samples raised 10 dB to 10^6 each plus one
            // unraised sample at 10^5. The sample after the band gets no offset.
            Assert.Equal(2e6 + 1e5, sums.Item1, 0);
            Assert.Equal(0, sums.Item2 + sums.Item3);
            // Three samples each count for 3600 seconds.
            Assert.Equal(3 * 3600.0, sums.Item6.Item1);

            // A record with no edit bands is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => CommunityNoise.GetCommunityNoise(Record(), 1));
        }
    }
}
