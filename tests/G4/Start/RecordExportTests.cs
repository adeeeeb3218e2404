/*
 * Translates an LTD record built by SlmFileBuilder and passes the records to RecordExport.
 * WriteRecords serializes each record as json or xml, and WriteSoundRecords writes the audio
 * clips. The tests check the file names the pattern produces and the content written. Each test
 * works in its own folder, removed with its contents in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using BrireTo.Tests.Records;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrireTo.Tests.G4.Start
{
    /// <summary>
    /// The command-line exports -exportXml/-el and -exportUsb/-eu with xml or json, and
    /// -exportAudio, write what MainWindow.ExportRecords hands them from TranslatorModel's
    /// records, named by App.AudioFileNamePattern. (The argument parsing itself sits in
    /// App.OnStartup, and App cannot load without WPF.)
    /// </summary>
    public class RecordExportTests : IDisposable
    {
        // App.ConstDefAudioFileNamePattern, the pattern the exports use unless -dfn replaces it.
        private const string DefaultPattern = "$T-$S_$Y-$M-$D_$h-$m-$s.##";

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "g4-start-" + Guid.NewGuid().ToString("N"));

        public RecordExportTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes the built record under the given file name inside _dir and returns the translated
        /// records as plain objects, since the export takes records of any type.
        /// </summary>
        private IList<object> Translate(string ldbin)
        {
            uint start = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 0);
            string path = Path.Combine(_dir, ldbin);
            File.WriteAllBytes(path, SlmFileBuilder.Ldbin(TranslateManagerTests.LtdRecord(3, start).Record()));
            return new TranslateManager("tab").TranslateSlmBinaryData(path).Item2.Cast<object>().ToList();
        }

        [Fact]
        public void Json_and_xml_exports_write_each_record_named_by_the_pattern()
        {
            IList<object> records = Translate("site.ldbin");

            string json = Assert.Single(RecordExport.WriteRecords("site.ldbin", records, "json", DefaultPattern, _dir));
            string xml = Assert.Single(RecordExport.WriteRecords("site.ldbin", records, "xml", DefaultPattern, _dir));

            // Tracing the pattern, $T gives "831C_1234.007" and $S gives "1234". $Y-$M-$D and
            // $h-$m-$s give the noon start time, and "##" becomes the format's extension.
            Assert.Equal("831C_1234.007-1234_2024-05-01_12-00-00.json", Path.GetFileName(json));
            Assert.Equal("831C_1234.007-1234_2024-05-01_12-00-00.xml", Path.GetFileName(xml));
            JObject obj = JObject.Parse(File.ReadAllText(json));
            Assert.Equal(1234, (int)obj["SerialNumber"]);
            Assert.Equal(71.2f, (float)obj["Metrics"][1]["Value"]);
            XElement root = XElement.Load(xml);
            Assert.Equal("SlmRecord", root.Name.LocalName);
            Assert.Equal(new[] { "LAeq", "LASmax" }, root.Elements("Metrics").Select(m => (string)m.Element("Name")));
        }

        [Fact]
        public void Hvm_records_have_no_serial_and_start_at_their_first_sample()
        {
            var hvm = new HvmRecord { FileName = Path.Combine(_dir, "HVM200_1.hvm2"), Model = "HVM200" };
            hvm.HVMSampleData.Add(new H1IntervalData { TimeStamp = new DateTime(2024, 5, 1, 13, 0, 5) });
            var empty = new HvmRecord { Model = "HVM100" };

            // The second record has no FileName, yet its name still begins with "HVM200_1". So $F
            // comes from the path passed here, without its extension, not from each record.
            IList<string> written = RecordExport.WriteRecords(hvm.FileName, new object[] { hvm, empty }, "xml", "$F_$T_$S$h$m$s.##", _dir);

            // $S is empty for these records. The first name takes 13:00:05 from its first sample,
            // and a record with no samples gives 000000.
            Assert.Equal(new[] { "HVM200_1_HVM200_130005.xml", "HVM200_1_HVM100_000000.xml" }, written.Select(Path.GetFileName));
            Assert.Equal("HvmRecord", XElement.Load(written[0]).Name.LocalName);
        }

        [Fact]
        public void Sound_records_take_their_format_from_the_data_and_short_ones_are_skipped()
        {
            var rec = (SlmRecord)Translate("a.ldbin")[0];
            uint t = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 30);
            // The extension comes from the leading bytes: "OggS" gives .ogg and "RIFF" gives .wav.
            // The "/" in the name becomes "_" in the file name.
            rec.SessionLog.AudioData.Add(new SoundRecord { Name = "Rec/1", TimeStamp = t, Data = new byte[] { (byte)'O', (byte)'g', (byte)'g', (byte)'S', 0 } });
            rec.SessionLog.AudioData.Add(new SoundRecord { Name = "Rec2", TimeStamp = t, Data = new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' } });
            // Two bytes are too few to be written, so no file appears for this clip.
            rec.SessionLog.AudioData.Add(new SoundRecord { Name = "Short", TimeStamp = t, Data = new byte[] { 1, 2 } });

            // The pattern that -exportAudio sets.
            IList<string> written = RecordExport.WriteSoundRecords("a.ldbin", new[] { rec }, "$F_$S_$T_.##", _dir);

            Assert.Equal(new[] { "a_1234_Rec_1_.ogg", "a_1234_Rec2_.wav" }, written.Select(Path.GetFileName));
            // All five bytes, including the trailing zero, are written as they are.
            Assert.Equal(5, File.ReadAllBytes(written[0]).Length);
        }
    }
}
