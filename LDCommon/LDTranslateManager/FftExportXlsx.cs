/*
 * Adds up to three sheets, all filled from one SlmRecord, to a workbook the caller supplies. The
 * overall spectrum sheet is always added. The FFT history sheet is added only when the record
 * holds measurements, and the tonality sheet only when the overall spectrum lists tones. Each
 * sheet has its headers in row 0 and one frequency bin or tone per row below, and bin i sits at i
 * times the span divided by the line count. WriteTones fills each tone's QI cell through
 * QualityIndicators and then writes the legend under the table.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.LDCommon.Legacy;
using SpreadsheetGear;

namespace BrireTo.SelmeVex.LDTranslateManager
{
    /// <summary>
    /// Writes the spectra of an SLM record to a workbook: the overall spectrum, the FFT history
    /// and, when the tonality has been assessed, the tones with their quality indicators (QI).
    /// </summary>
    public static class FftExportXlsx
    {
        public const string OverallSheet = "FFT Overall";
        public const string HistorySheet = "FFT History";
        public const string TonalitySheet = "Tonality";

        /// <summary>
        /// The letters of the quality indicators and what each means; entry 0 is the title.
        /// </summary>
        public static IList<string> QualityIndicatorLegend { get; } = new[]
        {
            "Quality Indicators (QI)",
            "%  : the 3 dB bandwidth check of the tone failed",
            "E  : the effective bandwidth check of the tone failed",
            "R  : the regression line is not valid",
            "A/C/Z : the frequency weighting, when it is not A",
            "W  : the FFT window is not Uniform",
            "T  : the FFT measurement is shorter than 60 s",
            "(none) : every check passed",
        };

        /// <summary>
        /// Adds the FFT sheets of a record to a workbook.
        /// </summary>
        public static void WriteSheets(IWorkbook workbook, SlmRecord rec)
        {
            // Bin width: a 20000 Hz span over 400 lines gives 50 Hz, so row i+1 holds bin i at
            // 50·i Hz.
            int points = (int)rec.GetFftArraySize();
            float deltaFreq = (float)rec.GetFftFrequencySpan() / rec.GetFftNumLines();
            // The weight id's text goes into the column titles, so an id that prints as A gives
            // LAavg and LAmax.
            string weight = rec.GetRmsWeightId(rec.ObaWeightIndex).ToString();

            IWorksheet overall = workbook.Worksheets.Add();
            overall.Name = OverallSheet;
            IRange cells = overall.Cells;
            cells[0, 0].Value = "Frequency (Hz)";
            cells[0, 1].Value = string.Format("L{0}avg", weight);
            cells[0, 2].Value = string.Format("L{0}max", weight);
            cells[0, 3].Value = "LZavg";
            for (int i = 0; i < points; i++)
            {
                cells[i + 1, 0].Value = (double)(deltaFreq * i);
                cells[i + 1, 1].Value = (double)rec.GetFftData(FftLevel.Avg, i, VsqConvert.VsqNEAR);
                cells[i + 1, 2].Value = (double)rec.GetFftData(FftLevel.Max, i, VsqConvert.VsqNEAR);
                // Column 3 is always the Z-weighted average, whatever weighting columns 1 and 2
                // use.
                cells[i + 1, 3].Value = (double)rec.GetFftData(FftLevel.Z, i, VsqConvert.VsqNEAR);
            }

            if (rec.FftHistory.Count > 0)
            {
                IWorksheet history = workbook.Worksheets.Add();
                history.Name = HistorySheet;
                cells = history.Cells;
                cells[0, 0].Value = "Frequency (Hz)";
                // Each measurement takes two columns, average then maximum: measurement j fills
                // columns 2j+1 and 2j+2, so the second one (j = 1) fills columns 3 and 4 beside
                // the shared frequency column 0.
                for (int j = 0; j < rec.FftHistory.Count; j++)
                {
                    cells[0, 2 * j + 1].Value = string.Format("Measurement {0} L{1}avg", j + 1, weight);
                    cells[0, 2 * j + 2].Value = string.Format("Measurement {0} L{1}max", j + 1, weight);
                }
                for (int i = 0; i < points; i++)
                {
                    cells[i + 1, 0].Value = (double)(deltaFreq * i);
                    for (int j = 0; j < rec.FftHistory.Count; j++)
                    {
                        cells[i + 1, 2 * j + 1].Value = (double)rec.FftHistory[j].GetData(FftLevel.Avg, i, VsqConvert.VsqNEAR);
                        cells[i + 1, 2 * j + 2].Value = (double)rec.FftHistory[j].GetData(FftLevel.Max, i, VsqConvert.VsqNEAR);
                    }
                }
            }

            // A null or empty ToneInfo skips the tonality sheet, so a record whose tonality was
            // not assessed gets only the spectrum sheets.
            if (rec.FftOverall.ToneInfo != null && rec.FftOverall.ToneInfo.Count > 0)
            {
                WriteTones(workbook, rec);
            }
        }

        private static void WriteTones(IWorkbook workbook, SlmRecord rec)
        {
            IWorksheet sheet = workbook.Worksheets.Add();
            sheet.Name = TonalitySheet;
            IRange cells = sheet.Cells;
            string[] header = { "Tone", "Frequency (Hz)", "Lpt (dB)", "Lpn (dB)", "Lta (dB)", "Kt (dB)", "Bcrit (Hz)", "3dB (%)", "QI" };
            for (int c = 0; c < header.Length; c++)
            {
                cells[0, c].Value = header[c];
            }
            int row = 1;
            foreach (ToneInfo tone in rec.FftOverall.ToneInfo)
            {
                // ToneNum counts from zero; the sheet numbers tones from 1.
                cells[row, 0].Value = tone.ToneNum + 1;
                cells[row, 1].Value = (double)tone.ToneFreq;
                cells[row, 2].Value = (double)tone.ToneLevel;
                cells[row, 3].Value = (double)tone.MaskingNoise;
                cells[row, 4].Value = (double)tone.Audibility;
                cells[row, 5].Value = (double)tone.Adjustment;
                cells[row, 6].Value = (double)tone.CriticalBw;
                cells[row, 7].Value = (double)tone.Bw3dB;
                cells[row, 8].Value = QualityIndicators(rec, tone);
                row++;
            }
            // One blank row separates the tone table from the legend, whose title lands in column
            // 0 like the lines below it.
            row++;
            foreach (string line in QualityIndicatorLegend)
            {
                cells[row++, 0].Value = line;
            }
        }

        /// <summary>
        /// The QI letters of a tone: one for each check it fails, as the legend lists them.
        /// </summary>
        private static string QualityIndicators(SlmRecord rec, ToneInfo tone)
        {
            // Each failed check appends its letter and a space, and TrimEnd drops the last space.
            // A tone that fails only the 3 dB check, in a 30 s, A-weighted, Uniform measurement,
            // gets "% T". A tone that passes every check gets an empty cell, which the legend
            // calls (none).
            string qi = string.Empty;
            if (!tone.Is3dBBwOk)
                qi += "% ";
            if (!tone.IsEffBwOk)
                qi += "E ";
            if (!tone.IsRegLineValid)
                qi += "R ";
            // The weighting letter itself is the indicator: C weighting adds "C", and A adds
            // nothing.
            string weight = rec.GetRmsWeightString();
            if (weight != "A")
                qi += weight + " ";
            // The window is compared as text against the name of FftWindow.Uniform.
            if (rec.GetFftWindowString() != FftWindow.Uniform.ToString())
                qi += "W ";
            if (rec.GetFftDuration() < 60)
                qi += "T ";
            return qi.TrimEnd();
        }
    }
}
