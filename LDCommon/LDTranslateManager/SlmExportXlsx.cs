/*
 * Builds a SpreadsheetGear workbook from one SlmRecord and can save it as .xlsx. Build fills the
 * first sheet with the summary, then adds further sheets in a fixed order, each only for a part
 * the record actually has. Shared helpers write the headers, the numbered time columns and the
 * float arrays. While writing, it sets the record's truncation flags and the 1-based summary rows
 * of the four editable texts, so those record fields hold their values only after Build has run.
 * Progress is counted per data row against a total fixed at the start of Build, and a percent is
 * raised only when it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using SpreadsheetGear;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Writes an SLM record to a workbook: a "Summary" sheet (identity, the general information in
    /// column B of rows 7 to 10, which G4 lets the user edit, and the overall results), then a
    /// sheet for each part the record holds: time history, events, event time history,
    /// overloads, sound recordings and, for spectra, the FFT sheets of FftExportXlsx. Row 1 of the
    /// other sheets names the columns. A time history longer than a sheet allows is cut at
    /// SlmConstants.MaxExcelRows rows and the record marked truncated.
    /// </summary>
    public class SlmExportXlsx
    {
        public const string SummarySheet = "Summary";
        public const string TimeHistorySheet = "Time History";
        public const string EventsSheet = "Events";
        public const string EventTimeHistorySheet = "Event Time History";
        public const string OverloadsSheet = "Overloads";
        public const string SoundRecordsSheet = "Sound Records";

        /// <summary>
        /// Excel number format set on every time cell; the cell's value itself is the DateTime from
        /// ToDateTime.
        /// </summary>
        public const string DateTimeFormat = "yyyy-mm-dd hh:mm:ss";

        /// <summary>Band numbers (relative to 1 kHz) of 6.3 Hz and 20 kHz, the SLM's 1/3 octave range.</summary>
        private const int SlmFirstBand = -22;
        private const int SlmLastBand = 13;

        private readonly SlmRecord _rec;
        /// <summary>
        /// _rowsDone counts rows passed to Step. _rowsTotal is set in Build from the time history,
        /// event time history, event and overload counts, so summary rows and sound records are not
        /// counted.
        /// </summary>
        private int _rowsDone;
        private int _rowsTotal;
        /// <summary>
        /// Starts at -1 so the first Report always raises the event, even at 0 percent.
        /// </summary>
        private int _lastPercent = -1;

        public SlmExportXlsx(SlmRecord rec)
        {
            _rec = rec;
        }

        /// <summary>Progress in percent, as text.</summary>
        public event SlmExportProgressHandler ProgressEvent;

        /// <summary>
        /// Builds the workbook and saves it as an .xlsx file.
        /// </summary>
        public void Save(string path)
        {
            IWorkbook workbook = Build();
            // Saving happens only after the whole workbook is built in memory.
            workbook.SaveAs(path, FileFormat.OpenXMLWorkbook);
            // Reporting the full total after saving gives 100 percent even when a time history was
            // cut and its dropped rows never reached Step.
            Report(_rowsTotal);
        }

        /// <summary>
        /// Builds the workbook.
        /// </summary>
        public IWorkbook Build()
        {
            // The total is fixed before any sheet is written, so every Step divides by the same
            // denominator.
            _rowsTotal = _rec.GetTimeHistoryCount() + _rec.GetEventTimeHistoryCount() + _rec.Events.Count + _rec.Overloads.Count;
            _rowsDone = 0;

            IWorkbook workbook = Factory.GetWorkbook();
            // A new workbook already has one sheet; it is renamed rather than added, which keeps
            // Summary first.
            IWorksheet summary = workbook.Worksheets[0];
            summary.Name = SummarySheet;
            WriteSummary(summary);

            if (_rec.THMngr.NumTHRecords > 0)
            {
                // The flag is set again on every Build and is true only when samples beyond
                // SlmConstants.MaxExcelRows were left out.
                _rec.TimeHistoryTruncated = WriteTimeHistory(NewSheet(workbook, TimeHistorySheet), _rec.THMngr);
            }
            if (_rec.Events.Count > 0)
            {
                WriteEvents(NewSheet(workbook, EventsSheet));
            }
            if (_rec.EventTHMngr.NumTHRecords > 0)
            {
                _rec.EventTimeHistoryTruncated = WriteTimeHistory(NewSheet(workbook, EventTimeHistorySheet), _rec.EventTHMngr);
            }
            if (_rec.Overloads.Count > 0)
            {
                WriteOverloads(NewSheet(workbook, OverloadsSheet));
            }
            if (_rec.SessionLog.AudioData.Count > 0)
            {
                WriteSoundRecords(NewSheet(workbook, SoundRecordsSheet));
            }
            if (_rec.FftOverall != null)
            {
                // Spectra sheets come last; FftOverall is set by SlmRecordReader from the first
                // spectrum of an Fft block.
                FftExportXlsx.WriteSheets(workbook, _rec);
            }
            return workbook;
        }

        private static IWorksheet NewSheet(IWorkbook workbook, string name)
        {
            IWorksheet sheet = workbook.Worksheets.Add();
            sheet.Name = name;
            return sheet;
        }

        private void WriteSummary(IWorksheet sheet)
        {
            IRange cells = sheet.Cells;
            int row = 0;
            // A null file name gives an empty File cell instead of a path call on null.
            AddRow(cells, ref row, "File", System.IO.Path.GetFileName(_rec.LdbinFileName ?? string.Empty));
            // Pads to seven digits: serial 1234 becomes the text 0001234, and longer numbers stay
            // as they are.
            AddRow(cells, ref row, "Serial Number", _rec.SerialNumber.ToString().PadLeft(7, '0'));
            AddRow(cells, ref row, "Model", _rec.Model);
            AddRow(cells, ref row, "Firmware", _rec.Firmware);
            AddRow(cells, ref row, "Data File", _rec.DataFileName);
            AddRow(cells, ref row, "Start Time", ToDateTime(_rec.StartTime));
            // AddRow has already moved on, so row - 1 is the Start Time row just written; column 1
            // is column B.
            cells[row - 1, 1].NumberFormat = DateTimeFormat;
            // row is 0-based and the stored row is 1-based: after six rows, row is 6 and UserRow
            // becomes 7, so the four texts land in rows 7 to 10. Adding a row above them shifts
            // all four numbers.
            _rec.UserRow = row + 1;
            AddRow(cells, ref row, "User", _rec.User);
            _rec.LocationRow = row + 1;
            AddRow(cells, ref row, "Location", _rec.Location);
            _rec.JobDescriptionRow = row + 1;
            AddRow(cells, ref row, "Job Description", _rec.JobDescription);
            _rec.NoteRow = row + 1;
            AddRow(cells, ref row, "Note", _rec.Note);
            AddRow(cells, ref row, "Run Time (s)", (double)_rec.RunTime);
            AddRow(cells, ref row, "Mode", _rec.Mode.ToString());
            AddRow(cells, ref row, "Time History Records", _rec.GetTimeHistoryCount());
            AddRow(cells, ref row, "Events", _rec.Events.Count);
            AddRow(cells, ref row, "Overloads", _rec.Overloads.Count);

            if (_rec.Metrics.Count > 0)
            {
                // One empty row separates the counts from the metrics table, whose header row
                // reads Overall and Value.
                row++;
                AddRow(cells, ref row, "Overall", "Value");
                foreach (SlmMetric metric in _rec.Metrics)
                {
                    AddRow(cells, ref row, metric.Name, (double)metric.Value);
                }
            }
        }

        /// <summary>
        /// Puts the label in column A and the value in column B of the current row, then advances
        /// row; a null value is written as an empty string.
        /// </summary>
        private static void AddRow(IRange cells, ref int row, string label, object value)
        {
            cells[row, 0].Value = label;
            cells[row, 1].Value = value ?? string.Empty;
            row++;
        }

        /// <summary>
        /// Writes a time history: time, then one column per metric and per octave band. Returns
        /// true when it had more samples than the sheet holds.
        /// </summary>
        private bool WriteTimeHistory(IWorksheet sheet, TimeHistoryManager th)
        {
            IRange cells = sheet.Cells;
            // Names come from OctaveFreqs over bands SlmFirstBand to SlmLastBand; the 1/1 names
            // are the entries flagged IsFullOctave.
            var octave = new OctaveFreqs(SlmFirstBand, SlmLastBand);
            IList<OctaveFreq> full = octave.ObaFreqList.Where(f => f.IsFullOctave).ToList();

            int col = 0;
            cells[0, col++].Value = "Record";
            cells[0, col++].Value = "Time";
            foreach (string name in th.MetricNames)
            {
                cells[0, col++].Value = name;
            }
            for (int band = 0; band < th.Oba11Bands; band++)
            {
                // BandName falls back to the 1-based band number when the data holds more bands
                // than the list has names.
                cells[0, col++].Value = "1/1 " + BandName(full, band);
            }
            for (int band = 0; band < th.Oba13Bands; band++)
            {
                cells[0, col++].Value = "1/3 " + BandName(octave.ObaFreqList, band);
            }

            // Row 0 holds the header, so sample i goes to row i + 1. At most
            // SlmConstants.MaxExcelRows samples are written and the rest are dropped.
            int rows = Math.Min(th.NumTHRecords, SlmConstants.MaxExcelRows);
            for (int i = 0; i < rows; i++)
            {
                THRecord sample = th.THRecs[i];
                col = 0;
                cells[i + 1, col++].Value = i + 1;
                // The time and its format go to the same cell, and col advances only after the
                // format is set.
                cells[i + 1, col].Value = ToDateTime(sample.TimeStamp);
                cells[i + 1, col++].NumberFormat = DateTimeFormat;
                // Each WriteValues returns the next free column, so metric, 1/1 and 1/3 values
                // follow one another. A null array writes nothing and leaves col where it was.
                col = WriteValues(cells, i + 1, col, sample.THFloatVals);
                col = WriteValues(cells, i + 1, col, sample.Oba11Vals);
                WriteValues(cells, i + 1, col, sample.Oba13Vals);
                Step();
            }
            return th.NumTHRecords > rows;
        }

        /// <summary>
        /// An index past the end of the list gives its 1-based number, e.g. index 40 gives the text
        /// 41.
        /// </summary>
        private static string BandName(IList<OctaveFreq> bands, int band)
        {
            return band < bands.Count ? bands[band].ToString() : (band + 1).ToString();
        }

        private static int WriteValues(IRange cells, int row, int col, float[] values)
        {
            if (values != null)
            {
                foreach (float value in values)
                {
                    cells[row, col++].Value = (double)value;
                }
            }
            return col;
        }

        private void WriteEvents(IWorksheet sheet)
        {
            IRange cells = sheet.Cells;
            WriteHeader(cells, "Event", "Start Time", "Duration (s)", "Leq", "Lmax");
            for (int i = 0; i < _rec.Events.Count; i++)
            {
                EventRecord ev = _rec.Events[i];
                WriteNumberAndTime(cells, i + 1, ev.StartTime);
                cells[i + 1, 2].Value = (double)ev.Duration;
                cells[i + 1, 3].Value = (double)ev.Leq;
                cells[i + 1, 4].Value = (double)ev.Lmax;
                Step();
            }
        }

        private void WriteOverloads(IWorksheet sheet)
        {
            IRange cells = sheet.Cells;
            WriteHeader(cells, "Overload", "Time", "Duration (s)");
            for (int i = 0; i < _rec.Overloads.Count; i++)
            {
                OverloadRecord ov = _rec.Overloads[i];
                WriteNumberAndTime(cells, i + 1, ov.TimeStamp);
                cells[i + 1, 2].Value = (double)ov.Duration;
                Step();
            }
        }

        private void WriteSoundRecords(IWorksheet sheet)
        {
            IRange cells = sheet.Cells;
            WriteHeader(cells, "Sound Record", "Start Time", "Name", "Bytes");
            for (int i = 0; i < _rec.SessionLog.AudioData.Count; i++)
            {
                SoundRecord sound = _rec.SessionLog.AudioData[i];
                WriteNumberAndTime(cells, i + 1, sound.TimeStamp);
                cells[i + 1, 2].Value = sound.Name;
                // A sound with no data shows 0 bytes. Sound rows do not call Step, in keeping with
                // their absence from _rowsTotal.
                cells[i + 1, 3].Value = sound.Data == null ? 0 : sound.Data.Length;
            }
        }

        private static void WriteHeader(IRange cells, params string[] header)
        {
            for (int c = 0; c < header.Length; c++)
            {
                cells[0, c].Value = header[c];
            }
        }

        /// <summary>Columns 0 and 1 of a list row: its number (the row) and its time.</summary>
        private static void WriteNumberAndTime(IRange cells, int row, uint time)
        {
            // The list number equals the sheet row because row 0 is the header: item i sits in row
            // i + 1 and is numbered i + 1.
            cells[row, 0].Value = row;
            cells[row, 1].Value = ToDateTime(time);
            cells[row, 1].NumberFormat = DateTimeFormat;
        }

        internal static DateTime ToDateTime(uint secondsSinceEpoch)
        {
            // Counts seconds from SlmConstants.Epoch, e.g. 90 gives Epoch plus 1 minute 30
            // seconds.
            return SlmConstants.Epoch.AddSeconds(secondsSinceEpoch);
        }

        private void Step()
        {
            _rowsDone++;
            Report(_rowsDone);
        }

        private void Report(int done)
        {
            // Whole percent of done over total, computed in long so 100 × done cannot overflow
            // int. For example, 37 of 250 rows gives 3700 / 250 = 14. When there are no rows to
            // write, the result is 100.
            int percent = _rowsTotal == 0 ? 100 : (int)(100L * done / _rowsTotal);
            // Only a change raises the event, so a long sheet raises it about once per percent
            // rather than once per row.
            if (percent != _lastPercent)
            {
                _lastPercent = percent;
                ProgressEvent?.Invoke(this, percent.ToString());
            }
        }
    }
}
