/*
 * Builds HVM200 CSV text and HVM100 binary files in a per-instance temporary directory and
 * translates them through TranslateManager. The tests check the parsed HvmRecord fields and the
 * workbooks HvmExportToXlsx writes, read back with ClosedXML. The HVM200 test also appends a
 * malformed sample line and expects an exception naming its line. The HVM100 test compares merged
 * and unmerged reads of records that follow on in time, then expects a truncated file to throw.
 * Exported workbooks are deleted in finally blocks, and Dispose removes the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDTranslateManager;
using ClosedXML.Excel;
using Xunit;

namespace BrireTo.Tests.Records
{
    /// <summary>
    /// HVM200 and HVM100 files translated and exported as TranslatorModel does for its Hvm200Csv
    /// and Hvm100Csv file types.
    /// </summary>
    public class HvmTranslateTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "records-hvm-" + Guid.NewGuid().ToString("N"));

        public HvmTranslateTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Eight comma-separated values from baseLevel to baseLevel + 7, formatted with the
        /// invariant culture so no decimal comma can split a value. For example, Levels(1) is
        /// 1,2,3,4,5,6,7,8. The Time History checks below show the first four are read as RMS and
        /// the last four as peaks.
        /// </summary>
        private static string Levels(double baseLevel)
        {
            return string.Join(",", Enumerable.Range(0, 8).Select(k => (baseLevel + k).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        [Fact]
        public void Hvm200_records_are_read_and_exported()
        {
            var csv = new StringBuilder();
            // Record 1: one-second interval, m/s², overload threshold 100, and "Bands,0,0", so
            // each S line carries only the eight overall levels.
            csv.AppendLine("Record,1").AppendLine("Interval,1").AppendLine("Units,m/s²").AppendLine("OverloadThreshold,100").AppendLine("Bands,0,0");
            csv.AppendLine("S,2024-05-01T12:00:00," + Levels(1));
            csv.AppendLine("S,2024-05-01T12:00:01," + Levels(3));
            // An O line at the second sample's time; the record then reports OverUnder as 1.
            csv.AppendLine("O,2024-05-01T12:00:01");
            csv.AppendLine("Record,2").AppendLine("Interval,10").AppendLine("Units,g").AppendLine("Bands,13,0");
            // Record 2 declares 13 in its Bands line, and each sample carries 13 groups after the
            // overall levels. Group b is Levels(b * 10), so group 12 runs 120 to 127 and its last
            // value, 127, is read as PeakSum.
            string bands = string.Join(",", Enumerable.Range(0, 13).Select(b => Levels(b * 10)));
            csv.AppendLine("S,2024-05-01T13:00:00," + Levels(1) + "," + bands);
            // Record 3 gives no Interval or Units lines, and its 39 groups follow the Bands,0,39
            // line.
            csv.AppendLine("Record,3").AppendLine("Bands,0,39");
            csv.AppendLine("S,2024-05-01T14:00:00," + Levels(1) + "," + string.Join(",", Enumerable.Range(0, 39).Select(b => Levels(b))));
            string path = Path.Combine(_dir, "HVM200_1.hvm2");
            File.WriteAllText(path, csv.ToString());
            var manager = new TranslateManager("hvm");

            IList<HvmRecord> records = manager.TranslateHvm200BinaryData(path);

            Assert.Equal(3, records.Count);
            // Both layouts carry peaks, so the chart draws the peak series beside the RMS ones.
            Assert.All(records, r => Assert.Equal(StorePeakEn.eStoke, r.StorePeak));
            // Two S lines give two time slots; the O line adds no slot.
            Assert.Equal(2, records[0].NumberOfTimeSlots);
            Assert.Equal(1, records[0].OverUnder);
            Assert.True(records[1].FullOba);
            H2ObaBin bin = ((H2IntervalData)records[1].HVMSampleData[0]).FullOba[12];
            Assert.Equal(127f, bin.PeakSum);

            HvmRecord rec = records[0];
            rec.User = "Bob";
            // The user is set on the record after translation and shows up in B6 of the export.
            string xlsx = manager.HvmExportToXlsx(rec, XlxsOutputStyle.plain);
            string thirdXlsx = manager.HvmExportToXlsx(records[2], XlxsOutputStyle.plain);
            try
            {
                // The report shows or hides column C onwards by the chart's series, RMS and peak
                // per axis; a third-octave sheet has a column after each axis that it hides.
                var columns = new List<string> { "X RMS", "X Peak", "Y RMS", "Y Peak", "Z RMS", "Z Peak", "Sum RMS", "Sum Peak" };
                using (var wb = new XLWorkbook(xlsx))
                {
                    IXLWorksheet summary = wb.Worksheet("Summary");
                    Assert.Equal("Bob", summary.Cell("B6").GetString());
                    IXLCell overall = summary.Search("Overall Data").Single();
                    // X RMS of 1 and 3 m/s² is √5; peak is the larger peak.
                    Assert.Equal(Math.Sqrt(5), overall.CellBelow().CellRight().GetDouble(), 6);
                    // The X peak is the fifth value of each sample: 5 for Levels(1) and 7 for
                    // Levels(3), so the larger, 7, is reported.
                    Assert.Equal(7.0, overall.CellBelow().CellRight().CellRight().GetDouble(), 6);
                    IXLWorksheet th = wb.Worksheet("Time History");
                    Assert.Equal(columns, Enumerable.Range(3, 8).Select(c => th.Cell(1, c).GetString()));
                    // Row 3 is the second sample, Levels(3) = 3 to 10. The CSV order, RMS X, Y, Z
                    // and Sum and then the four peaks, is interleaved per axis as 3, 7, 4, 8, 5,
                    // 9, 6, 10.
                    Assert.Equal(new[] { 3.0, 7, 4, 8, 5, 9, 6, 10 }, Enumerable.Range(3, 8).Select(c => th.Cell(3, c).GetDouble()));
                }
                // Each index counts the blanks already inserted, so a blank falls after every
                // RMS/peak pair. That gives 12 headers for columns C to N, the last being blank.
                columns.Insert(2, "");
                columns.Insert(5, "");
                columns.Insert(8, "");
                columns.Insert(11, "");
                using (var wb = new XLWorkbook(thirdXlsx))
                {
                    IXLWorksheet th = wb.Worksheet("Time History");
                    Assert.Equal(columns, Enumerable.Range(3, 12).Select(c => th.Cell(1, c).GetString()));
                    // M is column 13, list index 10, the Sum Peak column. Row 2 is the first
                    // sample, Levels(1), whose last value is 8.
                    Assert.Equal(8.0, th.Cell("M2").GetDouble(), 6);
                }
            }
            finally
            {
                File.Delete(xlsx);
                File.Delete(thirdXlsx);
            }

            File.AppendAllText(path, "S,2024-05-01T13:00:10,1,2\n");
            var ex = Assert.Throws<InvalidDataException>(() => manager.TranslateHvm200BinaryData(path));
            Assert.Contains("Line 17", ex.Message);
        }

        /// <summary>
        /// Writes an HVM100 binary. It starts with a 32-bit marker and the record count. Each
        /// record follows as {start, interval, samples}, then fixed units, 50f and 0, then samples
        /// × 8 floats.
        /// </summary>
        private static byte[] Hvm100(params uint[][] records)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(0x314D5648);
            w.Write(records.Length);
            foreach (uint[] r in records)
            {
                // start, interval, samples
                w.Write(r[0]);
                w.Write((int)r[1]);
                w.Write((int)HvmUnits.mps2);
                w.Write(50f);
                w.Write((int)r[2]);
                w.Write(0);
                // Floats count up from 0 within each record, so values do not carry over between
                // records.
                for (int i = 0; i < r[2] * 8; i++)
                    w.Write((float)i);
            }
            return ms.ToArray();
        }

        [Fact]
        public void Hvm100_records_that_follow_on_are_merged_on_request()
        {
            // Record 1 ends at 1000 + 3 × 60 = 1180 s, exactly where record 2 starts, so merging
            // joins them into 5 slots. Record 3 at 5000 s stays separate.
            byte[] file = Hvm100(new uint[] { 1000, 60, 3 }, new uint[] { 1180, 60, 2 }, new uint[] { 5000, 60, 1 });
            string path = Path.Combine(_dir, "R001.hvm1");
            File.WriteAllBytes(path, file);
            var manager = new TranslateManager("hvm100");

            // The second argument asks for merging; the message in Item2 reports each merge and is
            // empty when nothing was merged.
            var merged = manager.TranslateHvm100BinaryData(path, true);
            var apart = manager.TranslateHvm100BinaryData(path, false);

            Assert.Equal(new[] { 5, 1 }, merged.Item1.Select(r => r.NumberOfTimeSlots));
            Assert.Equal("Record 2 was merged into record 1.", merged.Item2.Trim());
            Assert.Equal(new[] { 3, 2, 1 }, apart.Item1.Select(r => r.NumberOfTimeSlots));
            Assert.Equal(string.Empty, apart.Item2);
            Assert.Equal("HVM100", apart.Item1[0].Model);
            Assert.Equal(StorePeakEn.eStoke, apart.Item1[0].StorePeak);
            Assert.Equal("m/s²", apart.Item1[0].SelectedUnitsString);

            // HVM100 sheets keep the general information one row lower than HVM200 sheets.
            string xlsx = manager.HvmExportToXlsx(merged.Item1[0], XlxsOutputStyle.plain);
            try
            {
                using (var wb = new XLWorkbook(xlsx))
                {
                    // With the general information one row lower, User sits in A7 and Note in A10.
                    Assert.Equal("User", wb.Worksheet("Summary").Cell("A7").GetString());
                    Assert.Equal("Note", wb.Worksheet("Summary").Cell("A10").GetString());
                    // The merged record has five slots, so a header row plus five samples ends at
                    // row 6.
                    Assert.Equal(6, wb.Worksheet("Time History").LastRowUsed().RowNumber());
                }
            }
            finally
            {
                File.Delete(xlsx);
            }

            // Dropping the last ten bytes cuts into the final record's floats, and the read is
            // expected to throw rather than return what fits.
            File.WriteAllBytes(path, file.Take(file.Length - 10).ToArray());
            Assert.Throws<InvalidDataException>(() => manager.TranslateHvm100BinaryData(path, false));
        }
    }
}
