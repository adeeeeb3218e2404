/*
 * Runs TranslateSlmBinaryData and TranslateLegacySlmdl on files SlmFileBuilder makes in a
 * per-instance temporary directory. The cases are a whole record, one cut inside its time history,
 * an unknown block, a damaged header, several records in one .ldbin, and .slmdl containers. The
 * .ldbin results are tuples whose Item1 carries a ServiceResponse and message and whose Item2
 * holds the records. LtdRecord is the shared fixture, also used by ExportXlsxTests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using Xunit;

namespace BrireTo.Tests.Records
{
    /// <summary>
    /// .ldbin and .slmdl files translated as G4's TranslatorModel.TranslateFile does.
    /// </summary>
    public class TranslateManagerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "records-" + Guid.NewGuid().ToString("N"));

        public TranslateManagerTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Builds an Ltd-mode record with every block type except FFT. Sample i is stamped start +
        /// i with LAeq 50 + i and LASmax 60 + i, so sample 4 is LAeq 54 at start + 4. MeasProps(5)
        /// yields a 1 s sample period once translated.
        /// </summary>
        internal static SlmFileBuilder LtdRecord(int samples, uint start)
        {
            var b = new SlmFileBuilder { Mode = (int)InstrumentMode.Ltd, StartTime = start, DataFileName = "831C_1234.007" };
            var th = new List<Tuple<uint, uint, float[]>>();
            for (int i = 0; i < samples; i++)
                th.Add(Tuple.Create(start + (uint)i, 0u, new[] { 50f + i, 60f + i }));
            b.MeasProps(5)
             .SysPrefs(1, 0xAB)
             .Metrics(Tuple.Create("LAeq", 55.5f), Tuple.Create("LASmax", 71.2f))
             .TimeHistory(0x12, new[] { "LAeq", "LASmax" }, th)
             .Events(new[] { start + 1f, 2.5f, 65f, 70f })
             .Meta("Ann", "Site 4", "Job 9", "Windy");
            return b;
        }

        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void Ldbin_with_one_record_is_read_whole()
        {
            uint start = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 0);
            string path = Write("a.ldbin", SlmFileBuilder.Ldbin(LtdRecord(5, start).Record()));

            var result = new TranslateManager("tab").TranslateSlmBinaryData(path);

            Assert.Equal(ServiceResponse.Success, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2);
            Assert.Equal(InstrumentMode.Ltd, rec.Mode);
            Assert.Equal(1234u, rec.SerialNumber);
            Assert.Equal("831C_1234.007", rec.DataFileName);
            // LdbinFileName is the path that was read, while DataFileName comes from the head
            // block's name field.
            Assert.Equal(path, rec.LdbinFileName);
            Assert.Equal(5, rec.GetTimeHistoryCount());
            Assert.Equal(54f, rec.THMngr.THRecs[4].THFloatVals[0]);
            Assert.Equal(start + 4, rec.THMngr.THRecs[4].TimeStamp);
            Assert.Equal(1.0, rec.GetTimeHistorySamplePeriod());
            Assert.Equal(71.2f, rec.Metrics.Single(m => m.Name == "LASmax").Value);
            Assert.Single(rec.Events);
            Assert.Equal("Site 4", rec.Location);
            Assert.Equal("Windy", rec.MetaRec.GeneralBlock.GeneralInfo.Note);
            Assert.Equal(1u, rec.UserProperties.DateFormat.data);
            Assert.Equal(64, rec.SysPropertiesBlockSize);
            // SysPrefs filled all 64 bytes with 0xAB, so the last byte, index 63, shows it.
            Assert.Equal(0xAB, rec.SysProperties.data[63]);
            Assert.Equal(System.Runtime.InteropServices.Marshal.SizeOf(typeof(SlmMeasProperties)), rec.MeasControlsBlockSize);
        }

        [Fact]
        public void Truncated_ldbin_keeps_the_samples_that_fit()
        {
            // Ten samples starting at 1000. The entry count 10 is what FindTimeHistorySample
            // matches on.
            byte[] file = SlmFileBuilder.Ldbin(LtdRecord(10, 1000).Record());
            // Events and meta data follow the time history; cut inside the time history's sixth
            // sample (each sample is 8 + 2 × 4 bytes).
            byte[] cut = file.Take(FindTimeHistorySample(file, 5) + 6).ToArray();
            string path = Write("cut.ldbin", cut);

            var result = new TranslateManager("tab").TranslateSlmBinaryData(path);

            // Six bytes into sample 5 leaves samples 0 to 4 whole, so five are kept. The events
            // and meta blocks after the time history are lost, giving Truncated rather than Error.
            Assert.Equal(ServiceResponse.Truncated, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2);
            Assert.Equal(5, rec.GetTimeHistoryCount());
            Assert.Empty(rec.Events);
        }

        /// <summary>Offset of sample n of the (only) time-history block.</summary>
        private static int FindTimeHistorySample(byte[] file, int n)
        {
            // Scans in 4-byte steps from offset 20, just past the Ldbin header; every block the
            // builder writes here is a multiple of 4 bytes.
            for (int i = 20; i + 12 <= file.Length; i += 4)
            {
                // A match needs tag 0x12 and entry count 10 (tag at i, count at i + 8), which
                // avoids stopping at a stray 0x12 value. The offset adds the 12-byte block header,
                // the 8-byte time-history header, two 16-byte names and n 16-byte samples, so n =
                // 5 gives i + 132.
                if (BitConverter.ToUInt32(file, i) == 0x12 && BitConverter.ToUInt32(file, i + 8) == 10)
                    return i + 12 + 8 + 2 * 16 + n * 16;
            }
            throw new InvalidOperationException("no time history");
        }

        [Fact]
        public void Unknown_block_is_a_parse_error_and_the_rest_is_read()
        {
            SlmFileBuilder b = LtdRecord(3, 1000);
            // A tag none of the builder's named methods use. It is followed by one more Metrics
            // block to show reading goes on past it: the result is Error, yet the samples and
            // LCpeak are still read.
            b.Block(0x7777, 1, w => w.Write(1));
            b.Metrics(Tuple.Create("LCpeak", 99f));
            string path = Write("err.ldbin", SlmFileBuilder.Ldbin(b.Record()));

            var result = new TranslateManager("tab").TranslateSlmBinaryData(path);

            Assert.Equal(ServiceResponse.Error, result.Item1.Response);
            SlmRecord rec = Assert.Single(result.Item2);
            Assert.Equal(3, rec.GetTimeHistoryCount());
            Assert.Equal(99f, rec.Metrics.Single(m => m.Name == "LCpeak").Value);
        }

        [Fact]
        public void Bad_header_is_not_translated()
        {
            byte[] file = SlmFileBuilder.Ldbin(LtdRecord(3, 1000).Record());
            // Zeroing byte 4 alters the second header word, so the file is rejected with an
            // exception whose message names the path in brackets.
            file[4] = 0;
            string path = Write("bad.ldbin", file);

            var ex = Assert.Throws<InvalidDataException>(() => new TranslateManager("tab").TranslateSlmBinaryData(path));
            Assert.Contains("[" + path + "]", ex.Message);
        }

        [Fact]
        public void Several_records_are_split_into_files_of_their_own()
        {
            byte[] first = LtdRecord(3, 1000).Record();
            SlmFileBuilder second = LtdRecord(4, 2000);
            // A distinct serial tells the second record apart once it has been split off.
            second.Serial = 77;
            string path = Write("multi.ldbin", SlmFileBuilder.Ldbin(first, second.Record()));

            var result = new TranslateManager("tab").TranslateSlmBinaryData(path);

            Assert.Equal(ServiceResponse.MultiRecsSaved, result.Item1.Response);
            Assert.Equal(new[] { 3, 4 }, result.Item2.Select(r => r.GetTimeHistoryCount()));
            // The split record is written beside the source with an _2 suffix, and the result
            // message lists it with Success.
            string split = Path.Combine(_dir, "multi_2.ldbin");
            Assert.Equal(split, result.Item2[1].LdbinFileName);
            Assert.Contains("multi_2.ldbin Success", result.Item1.Message);

            // Reading the split file alone gives one record and plain Success.
            var again = new TranslateManager("tab").TranslateSlmBinaryData(split);
            Assert.Equal(ServiceResponse.Success, again.Item1.Response);
            Assert.Equal(77u, Assert.Single(again.Item2).SerialNumber);
        }

        [Fact]
        public void Slmdl_records_are_read_and_a_cut_file_throws()
        {
            byte[] file = SlmFileBuilder.Slmdl(LtdRecord(2, 1000).Record(), LtdRecord(6, 5000).Record());
            string path = Write("old.slmdl", file);

            IList<SlmRecord> records = new TranslateManager("tab").TranslateLegacySlmdl(path);

            Assert.Equal(new[] { 2, 6 }, records.Select(r => r.GetTimeHistoryCount()));
            // The second record starts at 5000, so its sample 5 is stamped 5005.
            Assert.Equal(5005u, records[1].THMngr.THRecs[5].TimeStamp);

            // Dropping 30 bytes cuts inside the second record's final block. Unlike the .ldbin
            // reader, which keeps what fits, the .slmdl reader is expected to throw.
            string cut = Write("cut.slmdl", file.Take(file.Length - 30).ToArray());
            Assert.Throws<InvalidDataException>(() => new TranslateManager("tab").TranslateLegacySlmdl(cut));
        }
    }
}
