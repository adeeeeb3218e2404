/*
 * Builds small SLM records with SlmFileBuilder and writes them into a per-instance temporary
 * directory. Each is translated with TranslateManager and exported with SlmExportToXlsx, then the
 * workbook is opened with ClosedXML. The tests check cells on named sheets against values traced
 * back from the builder's input. Paths of exported workbooks are collected as they are made, and
 * Dispose deletes them after removing the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using ClosedXML.Excel;
using Xunit;

namespace BrireTo.Tests.Records
{
    /// <summary>
    /// Records exported to .xlsx as TranslatorModel.CreateTempXlsxFile does, read back with
    /// ClosedXML.
    /// </summary>
    public class ExportXlsxTests : IDisposable
    {
        /// <summary>
        /// A fresh directory for each test-class instance, named with a GUID in "N" format (32 hex
        /// digits, no dashes), so separate runs keep their files apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "records-xlsx-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Workbook paths returned by SlmExportToXlsx. They are kept apart from _dir and deleted
        /// one by one in Dispose.
        /// </summary>
        private readonly List<string> _exports = new List<string>();

        public ExportXlsxTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
            foreach (string f in _exports)
                File.Delete(f);
        }

        /// <summary>
        /// Writes the bytes under _dir, replacing any file of that name, and returns the full path
        /// for the translator to read.
        /// </summary>
        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void Slm_record_is_exported_with_its_summary_and_time_history()
        {
            // Start time 12:00:00 UTC in Unix seconds. LtdRecord(4, start) stamps its four samples
            // start to start + 3, so the last Time History row shows 12:00:03.
            uint start = SlmFileBuilder.Epoch(2024, 5, 1, 12, 0, 0);
            string path = Write("a.ldbin", SlmFileBuilder.Ldbin(TranslateManagerTests.LtdRecord(4, start).Record()));
            var manager = new TranslateManager("Building spreadsheets");
            var progress = new List<string>();
            // Progress values are collected as strings; only the last one is checked, and it must
            // be "100".
            manager.TransMgrProgressEvent += (sheet, p) => progress.Add(p);
            SlmRecord rec = manager.TranslateSlmBinaryData(path).Item2[0];

            string xlsx = manager.SlmExportToXlsx(rec, XlxsOutputStyle.plain);
            _exports.Add(xlsx);

            using (var wb = new XLWorkbook(xlsx))
            {
                IXLWorksheet summary = wb.Worksheet("Summary");
                // LtdRecord's Meta block sets user, location, job and note to Ann, Site 4, Job 9
                // and Windy. The record reports row 7 for the user, and the note lands in B10.
                Assert.Equal(7, rec.UserRow);
                Assert.Equal("Ann", summary.Cell("B" + rec.UserRow).GetString());
                Assert.Equal("Site 4", summary.Cell("B" + rec.LocationRow).GetString());
                Assert.Equal("Job 9", summary.Cell("B" + rec.JobDescriptionRow).GetString());
                Assert.Equal("Windy", summary.Cell("B10").GetString());
                // B2 shows the builder's default serial 1234 padded to seven digits.
                Assert.Equal("0001234", summary.Cell("B2").GetString());
                Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), summary.Cell("B6").GetDateTime());
                // The overall metrics are located by their label rather than a fixed cell; 71.2 is
                // the LASmax value LtdRecord writes in its Metrics block.
                IXLCell overall = summary.Search("LASmax").Single();
                Assert.Equal(71.2, overall.CellRight().GetDouble(), 3);

                IXLWorksheet th = wb.Worksheet("Time History");
                Assert.Equal(new[] { "Record", "Time", "LAeq", "LASmax" }, th.Row(1).CellsUsed().Select(c => c.GetString()));
                // A header row plus four samples ends at row 5. Row 5 is sample i = 3, so its LAeq
                // is 50 + 3 = 53 and its time is start + 3 s.
                Assert.Equal(5, th.LastRowUsed().RowNumber());
                Assert.Equal(53, th.Cell(5, 3).GetDouble());
                Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 3), th.Cell(5, 2).GetDateTime());

                // 70 is the last of the four values LtdRecord writes for its single event.
                Assert.Equal(70, wb.Worksheet("Events").Cell(2, 5).GetDouble());
            }
            // All four samples fit in the file, so nothing was cut.
            Assert.False(rec.TimeHistoryTruncated);
            Assert.Equal("100", progress.Last());
        }

        [Fact]
        public void Spectra_record_is_exported_with_its_fft_sheets_and_tones()
        {
            // Run-mode record whose Fft block carries two spectra of 101 points each. The overall
            // spectrum uses 20 + 0.25 i and the history uses 30. Each spectrum is written three
            // times, plus 0, 1 and 2, for avg, max and z.
            var b = new SlmFileBuilder { Mode = (int)InstrumentMode.Run };
            b.MeasProps(5, spectrumWeight: 1, span: 1, lines: 0, window: 0)
             .Fft(32, 30f, 101, i => 20f + i * 0.25f, i => 30f);
            string path = Write("f.ldbin", SlmFileBuilder.Ldbin(b.Record()));
            var manager = new TranslateManager("fft");
            SlmRecord rec = manager.TranslateSlmBinaryData(path).Item2[0];
            // Tone information is set on the translated record by hand; the export reads it from
            // FftOverall for the Tonality sheet.
            rec.FftOverall.ToneInfo = new List<ToneInfo> { new ToneInfo { ToneNum = 0, ToneFreq = 500, ToneLevel = 40, Is3dBBwOk = true, IsEffBwOk = false, IsRegLineValid = true } };

            Assert.Equal(InstrumentMode.Run, rec.Mode);
            Assert.Equal(101u, rec.GetFftArraySize());
            Assert.Equal(10000, rec.GetFftFrequencySpan());
            // The second of the two Fft entries becomes the single history spectrum.
            Assert.Single(rec.FftHistory);
            Assert.Equal(20.3f, rec.GetFftData(FftLevel.Avg, 1, VsqConvert.VsqNEAR));
            Assert.Equal(22.25f, rec.FftOverall.GetData(FftLevel.Z, 1, VsqConvert.No));

            string xlsx = manager.SlmExportToXlsx(rec, XlxsOutputStyle.plain);
            _exports.Add(xlsx);

            using (var wb = new XLWorkbook(xlsx))
            {
                IXLWorksheet overall = wb.Worksheet("FFT Overall");
                Assert.Equal("LCavg", overall.Cell(1, 2).GetString());
                Assert.Equal(102, overall.LastRowUsed().RowNumber());
                Assert.Equal(100.0, overall.Cell(3, 1).GetDouble(), 3);
                Assert.Equal(21.3, overall.Cell(3, 3).GetDouble(), 3);
                Assert.Equal(31.0, wb.Worksheet("FFT History").Cell(2, 3).GetDouble(), 3);
                // Hanning window, short measurement and a failed effective-bandwidth check.
                Assert.Equal("E W T", wb.Worksheet("Tonality").Cell(2, 9).GetString());
            }
        }
    }
}
