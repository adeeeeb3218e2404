/*
 * Turns one HvmRecord into a SpreadsheetGear workbook: Build fills it, and Save builds it and
 * writes it as an Open XML workbook. Build names the workbook's first sheet Summary and adds the
 * time history. It then adds a full-octave and a third-octave sheet only when the record enables
 * them and at least one sample is an H2IntervalData, since only those carry band bins. Listeners
 * get progress through ProgressEvent as integer percent text, raised from the time history rows.
 * _lastPercent carries the last value between calls so the same percent is never raised twice in a
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Legacy;
using SpreadsheetGear;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Writes an HVM record to a workbook: a "Summary" sheet (identity, the general information in
    /// column B of the rows HvmRecord.UserRow .. NoteRow, a "Setup" section and an "Overall Data"
    /// section), a "Time History" sheet (record, time in column B, then RMS and peak per axis
    /// ending with "Sum Peak", as G4's HVM report charts it) and, when the record has them, the
    /// octave-band sheets.
    /// </summary>
    public class HvmExportXlsx
    {
        public const string SummarySheet = "Summary";
        public const string TimeHistorySheet = "Time History";
        public const string FullObaSheet = "OBA 1-1";
        public const string ThirdObaSheet = "OBA 1-3";

        /// <summary>
        /// Titles of the time history level columns, in the order their values are placed: RMS then
        /// peak for X, Y, Z and Sum.
        /// </summary>
        public static readonly string[] LevelColumns =
        {
            "X RMS", "X Peak", "Y RMS", "Y Peak", "Z RMS", "Z Peak", "Sum RMS", "Sum Peak",
        };

        /// <summary>
        /// The eight titles repeated for every octave band, in the order WriteBands takes values
        /// from each H2ObaBin.
        /// </summary>
        private static readonly string[] BinColumns =
        {
            "X RMS", "X Peak", "Y RMS", "Y Peak", "Z RMS", "Z Peak", "Sum RMS", "Sum Peak",
        };

        private readonly HvmRecord _rec;
        /// <summary>
        /// Starts below any real percent, so the first Report always raises an event, even at 0.
        /// </summary>
        private int _lastPercent = -1;

        public HvmExportXlsx(HvmRecord rec)
        {
            _rec = rec;
        }

        /// <summary>Progress in percent, as text.</summary>
        public event HvmExportProgressHandler ProgressEvent;

        public void Save(string path)
        {
            IWorkbook workbook = Build();
            workbook.SaveAs(path, FileFormat.OpenXMLWorkbook);
            // Raises 100 only when the time history has not already reached it, as when the record
            // has no samples and WriteTimeHistory reported nothing.
            Report(1, 1);
        }

        public IWorkbook Build()
        {
            IWorkbook workbook = Factory.GetWorkbook();
            IWorksheet summary = workbook.Worksheets[0];
            summary.Name = SummarySheet;
            WriteSummary(summary.Cells);

            IWorksheet th = workbook.Worksheets.Add();
            th.Name = TimeHistorySheet;
            WriteTimeHistory(th.Cells);

            // Only H2 samples carry octave bins, so plain H1 samples are left out of the band
            // sheets; the count check also keeps WriteBands from taking Max over an empty list.
            var h2 = _rec.HVMSampleData.OfType<H2IntervalData>().ToList();
            if (_rec.FullOba && h2.Count > 0)
            {
                IWorksheet sheet = workbook.Worksheets.Add();
                sheet.Name = FullObaSheet;
                // The full-octave sheet names its columns from only the bands flagged
                // IsFullOctave, while the third-octave sheet uses the whole list.
                WriteBands(sheet.Cells, h2, s => s.FullOba, new OctaveFreqs().ObaFreqList.Where(b => b.IsFullOctave).ToList());
            }
            if (_rec.ThirdOba && h2.Count > 0)
            {
                IWorksheet sheet = workbook.Worksheets.Add();
                sheet.Name = ThirdObaSheet;
                WriteBands(sheet.Cells, h2, s => s.ThirdOba, new OctaveFreqs().ObaFreqList);
            }
            return workbook;
        }

        private void WriteSummary(IRange cells)
        {
            List<H1IntervalData> samples = _rec.HVMSampleData;
            var identity = new List<Tuple<string, object>>
            {
                Tuple.Create("File", (object)System.IO.Path.GetFileName(_rec.FileName ?? string.Empty)),
                Tuple.Create("Model", (object)_rec.Model),
                Tuple.Create("Start Time", samples.Count > 0 ? (object)samples[0].TimeStamp : string.Empty),
                Tuple.Create("Stop Time", samples.Count > 0 ? (object)samples[samples.Count - 1].TimeStamp : string.Empty),
                Tuple.Create("Samples", (object)samples.Count),
                Tuple.Create("Overloads", (object)_rec.Overloads.Count),
            };

            // The identity rows fill the rows above the general information, the rest follow it.
            int row = 0;
            // before is the number of identity rows placed ahead of User. With UserRow 3 it is 2,
            // so File and Model fill rows 0 and 1 and User lands on row 2, the sheet's third row.
            // A UserRow of 1 or less puts every identity row after Note, and Take and Skip with
            // the same count never drop or repeat an item.
            int before = _rec.UserRow - 1;
            foreach (var item in identity.Take(before))
            {
                AddRow(cells, ref row, item.Item1, item.Item2);
            }
            AddRow(cells, ref row, "User", _rec.User);
            AddRow(cells, ref row, "Location", _rec.Location);
            AddRow(cells, ref row, "Job Description", _rec.JobDescription);
            AddRow(cells, ref row, "Note", _rec.Note);
            foreach (var item in identity.Skip(before))
            {
                AddRow(cells, ref row, item.Item1, item.Item2);
            }

            row++;
            AddRow(cells, ref row, "Setup", string.Empty);
            AddRow(cells, ref row, "Interval (s)", _rec.IntervalTime.GetHvmAverageTime());
            AddRow(cells, ref row, "Units", _rec.SelectedUnitsString);
            AddRow(cells, ref row, "Full Octave Bands", _rec.FullOba ? "Yes" : "No");
            AddRow(cells, ref row, "Third Octave Bands", _rec.ThirdOba ? "Yes" : "No");

            row++;
            cells[row, 0].Value = "Overall Data";
            cells[row, 1].Value = "RMS";
            cells[row, 2].Value = "Peak";
            row++;
            string[] axes = { "X", "Y", "Z", "Sum" };
            Func<H1IntervalData, double>[] rms = { s => s.RmsX, s => s.RmsY, s => s.RmsZ, s => s.RmsSum };
            Func<H1IntervalData, double>[] peak = { s => s.PeakX, s => s.PeakY, s => s.PeakZ, s => s.PeakSum };
            for (int a = 0; a < axes.Length; a++)
            {
                cells[row, 0].Value = axes[a];
                // With no samples the RMS and peak cells stay empty, since Average and Max throw
                // on an empty sequence.
                if (samples.Count > 0)
                {
                    cells[row, 1].Value = OverallRms(samples.Select(rms[a]));
                    cells[row, 2].Value = samples.Max(peak[a]);
                }
                row++;
            }
        }

        /// <summary>
        /// Overall RMS of interval RMS levels: the energy average for levels in dB, the root of
        /// the mean square for levels in linear units.
        /// </summary>
        private double OverallRms(IEnumerable<double> values)
        {
            List<double> list = values.ToList();
            if (_rec.SelectedUnitsString == "dB")
            {
                // Energy average: 90 dB and 80 dB become 1e9 and 1e8, and their mean of 5.5e8
                // comes back as about 87.4 dB, closer to the louder level than the 85 dB
                // arithmetic mean.
                return 10 * Math.Log10(list.Average(v => Math.Pow(10, v / 10)));
            }
            // Linear units: 3 and 4 give the square root of 12.5, about 3.54.
            return Math.Sqrt(list.Average(v => v * v));
        }

        private static void AddRow(IRange cells, ref int row, string label, object value)
        {
            cells[row, 0].Value = label;
            // A null value writes an empty cell; a DateTime value also gets the export's date
            // format.
            cells[row, 1].Value = value ?? string.Empty;
            if (value is DateTime)
            {
                cells[row, 1].NumberFormat = SlmExportXlsx.DateTimeFormat;
            }
            row++;
        }

        private void WriteTimeHistory(IRange cells)
        {
            cells[0, 0].Value = "Record";
            cells[0, 1].Value = "Time";
            // A third-octave record leaves an empty column after each axis, which the report hides.
            int gap = _rec.Mode == OperatingMode.ThirdOct ? 1 : 0;
            // Titles and values share the column formula c + 2 + gap·(c/2). Without the gap they
            // fill columns 2 to 9. With it, the pairs land in columns 2-3, 5-6, 8-9 and 11-12,
            // leaving columns 4, 7 and 10 empty.
            for (int c = 0; c < LevelColumns.Length; c++)
            {
                cells[0, c + 2 + gap * (c / 2)].Value = LevelColumns[c];
            }
            List<H1IntervalData> samples = _rec.HVMSampleData;
            for (int i = 0; i < samples.Count; i++)
            {
                H1IntervalData s = samples[i];
                cells[i + 1, 0].Value = i + 1;
                cells[i + 1, 1].Value = s.TimeStamp;
                cells[i + 1, 1].NumberFormat = SlmExportXlsx.DateTimeFormat;
                double[] v = s.GetLevels();
                // As many values are placed as GetLevels returns, using the same column formula as
                // the titles.
                for (int c = 0; c < v.Length; c++)
                {
                    cells[i + 1, c + 2 + gap * (c / 2)].Value = v[c];
                }
                Report(i + 1, samples.Count);
            }
        }

        private static void WriteBands(IRange cells, IList<H2IntervalData> samples, Func<H2IntervalData, List<H2ObaBin>> bins, IList<OctaveFreq> bands)
        {
            cells[0, 0].Value = "Time";
            // The header covers the sample with the most bins; a sample with fewer bins leaves the
            // cells of the missing bands empty.
            int bandCount = samples.Max(s => bins(s).Count);
            for (int b = 0; b < bandCount; b++)
            {
                // A band beyond the known frequency list is titled by its 1-based position
                // instead.
                string name = b < bands.Count ? bands[b] + " Hz" : "Band " + (b + 1);
                for (int k = 0; k < BinColumns.Length; k++)
                {
                    // Band b owns the eight columns starting at 1 + 8b, so band 2 fills columns 17
                    // to 24, after the Time column 0.
                    cells[0, 1 + b * 8 + k].Value = name + " " + BinColumns[k];
                }
            }
            for (int i = 0; i < samples.Count; i++)
            {
                cells[i + 1, 0].Value = samples[i].TimeStamp;
                cells[i + 1, 0].NumberFormat = SlmExportXlsx.DateTimeFormat;
                List<H2ObaBin> row = bins(samples[i]);
                for (int b = 0; b < row.Count; b++)
                {
                    H2ObaBin bin = row[b];
                    float[] v = { bin.RmsX, bin.PeakX, bin.RmsY, bin.PeakY, bin.RmsZ, bin.PeakZ, bin.RmsSum, bin.PeakSum };
                    for (int k = 0; k < v.Length; k++)
                    {
                        cells[i + 1, 1 + b * 8 + k].Value = (double)v[k];
                    }
                }
            }
        }

        private void Report(int done, int total)
        {
            // The 64-bit product keeps 100·done from overflowing. Row 1 of 3 gives 33, and a total
            // of zero counts as 100.
            int percent = total == 0 ? 100 : (int)(100L * done / total);
            if (percent != _lastPercent)
            {
                _lastPercent = percent;
                ProgressEvent?.Invoke(this, percent.ToString());
            }
        }
    }
}
