/*
 * Builds a printable summary report from an HVM results workbook and opens a print preview of it.
 * The constructor reads the spectrogram scale options from the registry and the chart's
 * plot-visibility flags. PrintReport then copies the source "Summary" and "Time History" sheets
 * into a new two-sheet workbook, styles the header cells it can find, and appends a time-history
 * scatter chart and any band heat-map bitmaps found next to the source file. A running row index
 * passed by ref through ShowScatterChart and InsertPlotSection places each block below the
 * previous one. A shared plot counter, seeded by EvaluatePageBreaks, decides where manual page
 * breaks fall, and the result is saved to the temp folder before the preview.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SpreadsheetGear;
using SpreadsheetGear.Charts;
using SpreadsheetGear.Shapes;
using SpreadsheetGear.Windows.Controls;

using BrireTo.SelmeVex.G4.ViewModels;
using LDAxis = BrireTo.SelmeVex.LDCommon.Legacy.LDAxis;
using ObaType = BrireTo.SelmeVex.LDCommon.Legacy.ObaType;
using SeriesName = BrireTo.SelmeVex.LDCommon.Legacy.SeriesName;
using OperatingMode = BrireTo.SelmeVex.LDCommon.Legacy.OperatingMode;
using System.Windows.Media;
using Color = SpreadsheetGear.Color;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.Models
{
    /// <summary>
    /// All the work runs from the constructor, and the helpers share state through static fields,
    /// so each report overwrites what the previous one left in them.
    /// </summary>
    public class PrintHvmReport
    {
        private const int hdrFontSize = 20;
        private const int rowsPerPage = 50;

        /// <summary>
        /// Column letter that ends the chart's source range (B1 to this column). PrintReport sets
        /// it from the "Sum Peak" header, and this default applies only until then.
        /// </summary>
        private static string sumPeakCol = "J";
        /// <summary>
        /// Row count of the copied Summary used range. The plots section and the first page break
        /// are placed relative to it.
        /// </summary>
        private static int summaryLastRow = 1;
        private static IWorksheet wsReport = null;

        /// <summary>
        /// Counts plots placed since the last page break. EvaluatePageBreaks seeds it and
        /// InsertPlotSection advances and resets it. When summaryLastRow is 50 or more and there is
        /// no "Modified Overall Data" header, neither branch sets it, so it keeps whatever value a
        /// previous report left.
        /// </summary>
        private static int plotsPerPageCnt = 2;

        [DllImport("gdi32.dll")]
        static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        /// <summary>
        /// GDI device-capability indexes for GetDeviceCaps: VERTRES is the logical vertical
        /// resolution and DESKTOPVERTRES the physical one.
        /// </summary>
        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        /// <summary>
        /// Display class picked in PrintReport from the DPI and scaling factor. It selects the page
        /// zoom and the color-key width.
        /// </summary>
        private static DisplayScaleFactor dispaly_scaling_factor = DisplayScaleFactor.NormalDpi;

        /// <summary>
        /// Fixed spectrogram range used for the heat-map labels when autoScale is false. The
        /// constructor refreshes all three values from the registry on every report.
        /// </summary>
        static double maxScale = 1000;
        static double minScale = 0;
        static bool autoScale = true;

        /// <summary>
        /// Static, so the missing-color-scale message appears once per process, not once per plot.
        /// </summary>
        static bool scaleImageErrShown = false; //prevents repetitive error message if scale images not found

        List<bool> seriesShowList = new List<bool>();

        /// <summary>
        /// The report is built and previewed inside the constructor, so creating the object is the
        /// whole operation.
        /// </summary>
        public PrintHvmReport(XlsxFileViewModel xlsxFileViewModel, IWorkbook workbook, BrireTo.SelmeVex.GalviLia.Views.LDChartView ldChartView)
        {
            autoScale = RegistryAccess.Get("Options", "AutoSpectrogramScaling", true);
            maxScale = RegistryAccess.Get("Options", "SpectrogramMaxScale", 100.0);
            minScale = RegistryAccess.Get("Options", "SpectrogramMinScale", 0.0);

            seriesShowList.Clear();
            // Visibility flags keep the chart view's order, and ShowScatterChart maps index i to
            // Time History column i+3 (C onward).
            foreach (bool visible in ldChartView.PlotVisibility)
            {
                seriesShowList.Add(visible);
            }
            PrintReport(xlsxFileViewModel, workbook, seriesShowList);
        }

        /// <summary>
        /// Runs every stage in order: copy sheets, set page breaks, style headers, add the chart
        /// and plots, set up the page, save, preview. Any exception is reported in a message box
        /// and both view locks are released in finally.
        /// </summary>
        static void PrintReport(XlsxFileViewModel xlsxFileViewModel, IWorkbook hvmWorkbook, List<bool> seriesVisibleList)
        {
            int row = 0;


            IWorkbook wb = hvmWorkbook;
            WorkbookView workbookView = new WorkbookView(wb) { };
            // The source workbook stays locked while its ranges are read and copied. The lock is
            // released last in finally.
            workbookView.GetLock();


            IRange summaryRange = wb.Worksheets["Summary"].UsedRange;
            IRange tHistoryRange = wb.Worksheets["Time History"].UsedRange;

            summaryLastRow = summaryRange.RowCount;

            IWorkbook wbSummary = Factory.GetWorkbook();
            // A new workbook starts with "Sheet1", and this Add creates "Sheet2". The two renames
            // depend on those default names, and the index 1 used in ShowScatterChart refers to
            // "Time History".
            wbSummary.Worksheets.Add();
            wbSummary.Worksheets["Sheet1"].Name = "Report";
            wbSummary.Worksheets["Sheet2"].Name = "Time History";
            WorkbookView summaryWbView = new WorkbookView(wbSummary) { };
            summaryWbView.GetLock();

            try
            {
                float dpiX;
                Graphics graphics = System.Drawing.Graphics.FromHwnd(System.IntPtr.Zero);
                dpiX = graphics.DpiX;

                // Example: scaling 1.25 with dpiX 120 gives MediumDpi, which means zoom 77 and a
                // color key 2.0 columns wide. Either test alone is enough, so dpiX 130 at scaling
                // 1.0 still gives LargeDpi.
                float displayScalingFactor = getScalingFactor();
                dispaly_scaling_factor = DisplayScaleFactor.NormalDpi;
                if(displayScalingFactor >= 1.4 || dpiX >= 130)
                {
                    dispaly_scaling_factor = DisplayScaleFactor.LargeDpi;
                }
                else if(displayScalingFactor >= 1.15 || dpiX >= 110)
                {
                    dispaly_scaling_factor = DisplayScaleFactor.MediumDpi;
                }
                

                IWorksheet wsTimeHistory = wbSummary.Worksheets["Time History"];
                tHistoryRange.Copy(wsTimeHistory.Cells["A1"], PasteType.ValuesAndNumberFormats, PasteOperation.None, false, false);
                // Find returns a zero-based column, and the +1 makes it one-based for
                // ExcelColumnFromNumber. For example, "Sum Peak" at index 9 becomes 10, which is
                // "J". If the header is missing, the null result throws and the outer catch
                // reports it.
                sumPeakCol = ExcelColumnFromNumber(wsTimeHistory.Cells.Find("Sum Peak", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByRows, SearchDirection.Next, true).Column + 1);

                wsReport = wbSummary.Worksheets["Report"];
                IRange range = wsReport.Cells;

                IWorksheetWindowInfo windowInfo = wsReport.WindowInfo;

                // Three passes copy the values, then the column widths, then the formats, so the
                // Report sheet matches the source layout.
                summaryRange.Copy(wsReport.Cells["A1"], PasteType.ValuesAndNumberFormats, PasteOperation.None, false, false);
                summaryRange.Copy(wsReport.Cells["A1"], PasteType.ColumnWidths, PasteOperation.None, false, false);
                summaryRange.Copy(wsReport.Cells["A1"], PasteType.Formats, PasteOperation.None, false, false);

                IRange UsedRange = wsReport.UsedRange;

                // Runs before the header styling, while the header texts can still be searched on
                // the freshly copied sheet.
                EvaluatePageBreaks(wsReport, summaryLastRow);

                FormatHeaderRow(wsReport.Cells["A1"]);

                IRange hdrRow = wsReport.Cells.Find("Setup", null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                FormatHeaderRow(hdrRow);

                hdrRow = wsReport.Cells.Find("Calibration Check Data", null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    FormatHeaderRow(hdrRow);
                    hdrRow.NumberFormat = "0.0000";
                }

                hdrRow = wsReport.Cells.Find("Overall Data", null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    FormatHeaderRow(hdrRow);
                }

                hdrRow = wsReport.Cells.Find("Modified Overall Data", null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    FormatHeaderRow(hdrRow);
                    // Row is zero-based while the A1 address is one-based, so Row + 5 styles the
                    // row four rows below the "Modified Overall Data" header.
                    IFont rptHeaderFont = wsReport.Cells[string.Format("B{0}:F{0}", hdrRow.Row + 5)].Font;
                    rptHeaderFont.Size = 12;
                    rptHeaderFont.Bold = true;
                    rptHeaderFont.Color = Color.FromArgb(41, 70, 127);
                    // Row becomes 1 only when the modified section exists. The "x" block below
                    // then spans two rows, header plus one, instead of one.
                    row++;
                }

                //Serial Number
                hdrRow = wsReport.Cells.Find("Serial Number", hdrRow, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                { wsReport.Cells[hdrRow.Cells.Row, 1, hdrRow.Cells.Row, hdrRow.Cells.Column + 1].HorizontalAlignment = HAlign.Left; }

                //Measurements
                hdrRow = wsReport.Cells.Find("x",  null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    // Centers and formats the measurement cells from the "x" header across six
                    // columns. The height comes from the row value set above.
                    IRange measure = wsReport.Cells[hdrRow.Cells.Row, hdrRow.Cells.Column, hdrRow.Cells.Row + row, hdrRow.Cells.Column + 5];
                    measure.HorizontalAlignment = HAlign.Center;
                    measure.NumberFormat = "0.0000";
                    IRange xToZ = wsReport.Cells[hdrRow.Cells.Row, 0, hdrRow.Cells.Row, hdrRow.Cells.Column + 4];
                    xToZ.HorizontalAlignment = HAlign.Center;

                    IFont measFont = xToZ.Font;
                    measFont.Size = 12;
                    measFont.Bold = true;
                }

                hdrRow = wsReport.Cells.Find("Exposure Points",  null, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null) { wsReport.Cells[hdrRow.Cells.Row, hdrRow.Cells.Column + 4, hdrRow.Cells.Row, hdrRow.Cells.Column + 4].NumberFormat = "0";  }

                // Searching after "Exposure Points" finds the Calibration Check header that
                // follows that section. Rows +1 to +2 get bold headings and rows +2 to +3 get
                // regular text. Row +2 ends up regular because the second font assignment runs
                // last.
                hdrRow = wsReport.Cells.Find("Calibration Check Data", hdrRow, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    IFont calChkHeaderFont = wsReport.Cells[hdrRow.Cells.Row + 1, 0, hdrRow.Cells.Row + 2, hdrRow.Cells.Column + 7].Font;
                    calChkHeaderFont.Size = 12;
                    calChkHeaderFont.Bold = true;

                    IFont calChkFont = wsReport.Cells[hdrRow.Cells.Row + 2, 1, hdrRow.Cells.Row + 3, hdrRow.Cells.Column + 7].Font;
                    calChkFont.Size = 10;
                    calChkFont.Bold = false;

                }

                // The second "x" found after the calibration header is that section's own
                // measurement header row.
                hdrRow = wsReport.Cells.Find("x",  hdrRow, FindLookIn.Values, LookAt.Whole,  SearchOrder.ByColumns, SearchDirection.Next, true);
                if (hdrRow != null)
                {
                    IFont calChkMeasFont = wsReport.Cells[hdrRow.Cells.Row, 0, hdrRow.Cells.Row, hdrRow.Cells.Column + 5].Font;
                    calChkMeasFont.Size = 12;
                    calChkMeasFont.Bold = true;
                }


                // Row summaryLastRow + 2 in A1 terms leaves one blank row after the summary. From
                // here on, row is passed as a zero-based index to the chart and plot helpers.
                row = summaryLastRow + 2;
                IRange plotsHdrRow = wsReport.Cells[string.Format("A{0}", row)];
                plotsHdrRow.Value = "Plots";
                FormatHeaderRow(plotsHdrRow);

                summaryWbView.ActiveWorksheet = wsReport;
                
                // AddChart deletes every shape on the active sheet, so the chart has to be added
                // before any plot pictures, and the active sheet must be the Report sheet.
                ShowScatterChart(xlsxFileViewModel, summaryWbView, wbSummary, seriesVisibleList, ref row);

                // Each enabled band type adds up to eight plot sections, in axis order X, Y, Z,
                // Sum, RMS before Peak. A plot whose bitmap is missing is skipped and uses no
                // rows.
                if (xlsxFileViewModel.HvmRecord.FullOba)
                {
                    InsertPlotSection("_X_RMS_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.X, SeriesName.Rms, ObaType.FullOba,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_X_Peak_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.X, SeriesName.Peak, ObaType.FullOba, ref row, ref plotsPerPageCnt);

                    // Extra blank row between axis pairs, added even when the neighbouring plots
                    // were skipped.
                    ++row;
                    InsertPlotSection("_Y_RMS_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Y, SeriesName.Rms, ObaType.FullOba,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Y_Peak_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Y, SeriesName.Peak, ObaType.FullOba,  ref row, ref plotsPerPageCnt);

                    InsertPlotSection("_Z_RMS_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Z, SeriesName.Rms, ObaType.FullOba,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Z_Peak_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Z, SeriesName.Peak, ObaType.FullOba,  ref row, ref plotsPerPageCnt);

                    ++row;
                    InsertPlotSection("_Sum_RMS_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Sum, SeriesName.Rms, ObaType.FullOba,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Sum_Peak_11.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Sum, SeriesName.Peak, ObaType.FullOba,  ref row, ref plotsPerPageCnt);
                }

                if (xlsxFileViewModel.HvmRecord.ThirdOba)
                {
                    InsertPlotSection("_X_RMS_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.X, SeriesName.Rms, ObaType.Third,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_X_Peak_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.X, SeriesName.Peak, ObaType.Third,  ref row, ref plotsPerPageCnt);

                    ++row;
                    InsertPlotSection("_Y_RMS_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Y, SeriesName.Rms, ObaType.Third,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Y_Peak_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Y, SeriesName.Peak, ObaType.Third,  ref row, ref plotsPerPageCnt);

                    InsertPlotSection("_Z_RMS_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Z, SeriesName.Rms, ObaType.Third,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Z_Peak_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Z, SeriesName.Peak, ObaType.Third,  ref row, ref plotsPerPageCnt);

                    ++row;
                    InsertPlotSection("_Sum_RMS_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Sum, SeriesName.Rms, ObaType.Third,  ref row, ref plotsPerPageCnt);
                    InsertPlotSection("_Sum_Peak_13.bmp", xlsxFileViewModel, wsReport, windowInfo, LDAxis.Sum, SeriesName.Peak, ObaType.Third,  ref row, ref plotsPerPageCnt);
                }



                IPageSetup pageSetup = wsReport.PageSetup;
                pageSetup.CenterHeader = "&\"Arial Black\"&18HVM Summary Report";

                // Lower zoom on high-DPI displays, matching the narrower color key chosen in
                // InsertPlotSection.
                pageSetup.Zoom = 83;
                if(dispaly_scaling_factor == DisplayScaleFactor.LargeDpi)
                {
                    pageSetup.Zoom = 72;
                }
                else if(dispaly_scaling_factor == DisplayScaleFactor.MediumDpi)
                {
                    pageSetup.Zoom = 77;
                }

                // After the last plot, row points just past its trailing gap, so the print area
                // ends there and covers columns A to H.
                pageSetup.PrintArea = string.Format("A1:H{0}", row);
                float leftMargin = 0.8f;
                // Page margins are in points at 72 per inch, so 0.8 inch is 57.6 points.
                pageSetup.LeftMargin = leftMargin * 72;

                pageSetup.RightMargin = 21.6f; //0.3 inches
                pageSetup.TopMargin = 50.4f;  //0.7 inches
                pageSetup.BottomMargin = 28.8f; //0.4 inches 
                pageSetup.HeaderMargin = 28.8f; //0.4 inches 

                string fileName = "HvmReport";

                string foldername = Path.GetTempPath();

                if (!Directory.Exists(foldername))
                {
                    try
                    {
                        Directory.CreateDirectory(foldername);
                    }
                    catch { }
                }

                // Uses a fixed file name in the temp folder, so every report is saved under the
                // same path.
                String saveName = foldername + "\\" + fileName + ".xlsx";
                wbSummary.SaveAs(saveName, FileFormat.OpenXMLWorkbook);

                summaryWbView.ActiveWorksheet = wsReport;
                // The preview is shown while the new workbook's view is still locked, and the lock
                // is released in finally after it returns.
                summaryWbView.PrintPreview();

            }
            catch (Exception err)
            {
                MsgBox.Show($"Exception while Printing HVM Report: {err.Message}");
            }
            finally
            {
                summaryWbView.ReleaseLock();
                workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Large bold dark-blue font on the given cell, and a white fill across its whole row.
        /// Returns the font for further tweaks.
        /// </summary>
        static IFont FormatHeaderRow(IRange hdrRow)
        {
            IFont hdrFont = hdrRow.Font;
            hdrFont.Size = hdrFontSize;
            hdrFont.Bold = true;
            hdrFont.Color = SpreadsheetGear.Colors.DarkBlue;

            hdrRow.EntireRow.Interior.Color = Color.FromArgb(255, 255, 255);
            return hdrFont;
        }

        /// <summary>
        /// Puts the first manual break after the summary and seeds plotsPerPageCnt. A smaller seed
        /// leaves more plots before InsertPlotSection's first break.
        /// </summary>
        static void EvaluatePageBreaks(IWorksheet wsReport, int summaryLastRow)
        {
            IRange reportRange = wsReport.Cells;

            //if the summaryLastRow is less then the threshold of rows per page then put one pagebreak
            if (summaryLastRow < rowsPerPage)
            {
                reportRange[string.Format("A{0}", summaryLastRow + 1)].PageBreak = PageBreak.Manual;
                // Seed 1 means the first break comes after four plots: the counter values 1, 2, 3
                // and 4 pass before the break.
                plotsPerPageCnt = 1;
            }
            else  //if the summaryLastRow is greater then threshold then evaluate and put pagebreaks when necessary
            {
                IRange embeddedPlotHdr = wsReport.Cells.Find("Overall Data", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByColumns, SearchDirection.Next, true);
                IRange modifiedPlotHdr = wsReport.Cells.Find("Modified Overall Data", null, FindLookIn.Values, LookAt.Whole, SearchOrder.ByColumns, SearchDirection.Next, true);
                if (modifiedPlotHdr != null)
                {
                    if (modifiedPlotHdr.Row > rowsPerPage)
                    {
                        reportRange[string.Format("A{0}", embeddedPlotHdr.Row)].PageBreak = PageBreak.Manual;
                        plotsPerPageCnt = 2;
                    }
                    else
                    {
                        reportRange[string.Format("A{0}", modifiedPlotHdr.Row)].PageBreak = PageBreak.Manual;
                    }
                    // This branch always ends with a count of 3, so the first break comes after
                    // two plots.
                    plotsPerPageCnt = 3;
                }
            }
        }

        /// <summary>
        /// Adds one titled plot block at rowCnt and moves rowCnt past it, using one title row, six
        /// picture rows and two spacer rows, nine in all. If the bitmap is missing, rowCnt and
        /// plotCnt are left unchanged.
        /// </summary>
        static void InsertPlotSection(string file, XlsxFileViewModel xlsxFileViewModel, IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo, LDAxis axis, SeriesName seriesName, ObaType obaType, ref int rowCnt, ref int plotCnt)
        {
            IRange range = reportWorksheet.Cells;

            // Bitmap path is the workbook's folder plus its base name plus the suffix. For
            // example, C:\data\Run1.xlsx with "_X_RMS_11.bmp" gives C:\data\Run1_X_RMS_11.bmp.
            string xlsxFilePath = Path.GetDirectoryName(xlsxFileViewModel.FileName);
            string xlsxFileName = Path.GetFileNameWithoutExtension(xlsxFileViewModel.FileName);
            string plotFileName = xlsxFileName + file;
            string plotPath = xlsxFilePath + "\\" + plotFileName;
            IRange lastRow = reportWorksheet.Cells;

            if (File.Exists(plotPath))
            {
                if (file.Contains("TH_Plot"))
                {
                    range[rowCnt, 0].Value = "Time History";
                }
                else
                {
                    string maxMag;
                    string minMag;
                    string plotHdr;
                    // Enum names are used as text, for example "Rms x-Axis, FullOba Octave".
                    string plotTitle = $"{seriesName} {axis.ToString().ToLower()}-Axis, {obaType} Octave";
                    range[rowCnt, 0].Value = plotTitle;


                    maxMag = ObaHeatMapViewModel.MaxMagnitude(xlsxFileViewModel.HvmRecord.HVMSampleData, axis, seriesName, obaType).ToString("F1");
                    minMag = ObaHeatMapViewModel.MinMagnitude(xlsxFileViewModel.HvmRecord.HVMSampleData, axis, seriesName, obaType).ToString("F1");

                    // The computed data range is replaced by the registry range, so the labels
                    // show the scale in use when auto-scaling is off.
                    if (!autoScale)
                    {
                        maxMag = maxScale.ToString("F1");
                        minMag = minScale.ToString("F1");
                    }

                    // Maximum goes in column C right-aligned, the color key starts at column D,
                    // and the minimum goes in column H.
                    plotHdr = $"{maxMag} {xlsxFileViewModel.HvmRecord.SelectedUnitsString}";
                    range[rowCnt, 2].Value = plotHdr;
                    range[rowCnt, 2].HorizontalAlignment = HAlign.Right;

                    float imageWidthInCols = 2.35f;

                    if(dispaly_scaling_factor == DisplayScaleFactor.LargeDpi)
                    {
                        imageWidthInCols = 1.75f;
                    }
                    else if(dispaly_scaling_factor == DisplayScaleFactor.MediumDpi)
                    {
                        imageWidthInCols = 2.0f;
                    }

                    InsertColorKey(reportWorksheet, windowInfo, 3, imageWidthInCols, rowCnt);

                    string plotFtr = $"{minMag} {xlsxFileViewModel.HvmRecord.SelectedUnitsString}";
                    range[rowCnt, 7].Value = plotFtr;
                    range[rowCnt, 7].HorizontalAlignment = HAlign.Right;
                }
                // Post-increment bolds the title row, then moves to the next row, where the
                // picture begins.
                range[rowCnt++, 0].Style.Font.Bold = true;
                InsertImage(plotPath, reportWorksheet, windowInfo, 8, 6, rowCnt);

                rowCnt = rowCnt + 8;

                // Tests the value before incrementing. Starting from 0, a break follows every
                // fifth plot and the counter resets to 0.
                if (plotCnt++ >= 4)
                {
                    lastRow[string.Format("A{0}", rowCnt)].PageBreak = PageBreak.Manual;
                    plotCnt = 0;
                }
            }
        }

        /// <summary>
        /// Size and position come from column and row indexes through the window info, not from the
        /// bitmap's pixel size. Opening the file means an unreadable image throws before the
        /// picture is added.
        /// </summary>
        static void InsertImage(string imageFileName, IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo, int widthInCols, int heightInRows, int beginningRow)
        {
            double wbWidth = 0.0;
            double wbHeight = 0.0;

            using (Image image = Image.FromFile(imageFileName))
            {
                // Measured from the sheet's top-left corner, so the height is that of the first
                // heightInRows rows of the sheet, whatever their formatting.
                wbWidth = windowInfo.ColumnToPoints(widthInCols);
                wbHeight = windowInfo.RowToPoints(heightInRows);
            }

            double wbLeft = windowInfo.ColumnToPoints(0.0);
            double wbTop = windowInfo.RowToPoints(beginningRow);

            reportWorksheet.Shapes.AddPicture(imageFileName, wbLeft, wbTop, wbWidth, wbHeight);
        }

        /// <summary>
        /// Places a horizontal color-scale bitmap from the application's Images folder at the given
        /// row and column. It is 0.48 row high and widthInCols columns wide.
        /// </summary>
        static void InsertColorKey(IWorksheet reportWorksheet, IWorksheetWindowInfo windowInfo, int startingCol, double widthInCols, int row)
        {
            double wbWidth = 0.0;
            double wbHeight = 0.0;

            ImageBrush ib = new ImageBrush();
            string imageFileName = AppDomain.CurrentDomain.BaseDirectory + @"Images\ColorScale_Horizontal.bmp";

            if (File.Exists(imageFileName))
            {
                using (Image image = Image.FromFile(imageFileName))
                {
                    wbWidth = windowInfo.ColumnToPoints(widthInCols);
                    wbHeight = windowInfo.RowToPoints(0.48);
                }

                double wbLeft = windowInfo.ColumnToPoints(startingCol);
                double wbTop = windowInfo.RowToPoints(row);

                reportWorksheet.Shapes.AddPicture(imageFileName, wbLeft, wbTop, wbWidth, wbHeight);
            }
            else
            {
                // Shown once, and plots after that simply have no color key.
                if(scaleImageErrShown == false)
                {
                    MsgBox.Show($"The ColorScale image was not found at {Environment.NewLine}{Environment.NewLine}{imageFileName}{Environment.NewLine}{Environment.NewLine}It will be missing on the plots.", Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    scaleImageErrShown = true;
                }
            }
        }

        /// <summary>
        /// Builds the Time History scatter chart below row and moves row 16 rows down. The chart is
        /// 14 rows tall and the rest is spacing. Only visible Time History columns C onward feed
        /// its series.
        /// </summary>
        static void ShowScatterChart(XlsxFileViewModel xlsxFileViewModel, WorkbookView workbookView, IWorkbook wb, List<bool> visibleList, ref int row)
        {
            workbookView.GetLock();
            try
            {
                IChart chart = AddChart(workbookView, row);

                IRange UsedRange = wb.Worksheets[1].UsedRange;

                // Inserts hide an extra column after each pair of plot flags. Indexes 2, 5, 8 and
                // 11 map to columns E, H, K and N. Each insert shifts the later entries, so these
                // are positions in the final list. The list is the caller's, so it is changed in
                // place.
                if (xlsxFileViewModel.HvmRecord.Mode == OperatingMode.ThirdOct)
                {
                    visibleList.Insert(2, false);
                    visibleList.Insert(5, false);
                    visibleList.Insert(8, false);
                    visibleList.Insert(11, false);
                }

                // Entry ii maps to column ii+3: 0 is C, 1 is D, and so on. Charts plot visible
                // cells only by default, so hidden columns drop out of the series.
                for (int ii = 0; ii < visibleList.Count; ii++)
                {
                    IRange range = wb.Worksheets[1].Cells;
                    string colname = String.Format("{0}:{1}", ExcelColumnFromNumber(ii + 3), ExcelColumnFromNumber(ii + 3));

                    if (visibleList[ii])
                    {
                        wb.Worksheets[1].Cells[colname].Columns.Hidden = false;
                    }
                    else
                    {
                        wb.Worksheets[1].Cells[colname].Columns.Hidden = true;
                    }
                }

                // Column B holds the time values and is formatted as hh:mm:ss, and the series run
                // through the Sum Peak column. Row 1 supplies the series names.
                string srcAddress = String.Format("B1:{0}{1}", sumPeakCol, UsedRange.RowCount);
                IRange srcRange = wb.Worksheets[1].Range[srcAddress];
                wb.Worksheets[1].Cells[String.Format("B2:B{0}", UsedRange.RowCount)].NumberFormat = "hh:mm:ss";
                chart.SetSourceData(srcRange, RowCol.Columns);
                chart.ChartType = ChartType.XYScatterLinesNoMarkers;

                chart.SeriesCollection[0].HasDataLabels = false;

                chart.Axes[AxisType.Value].HasMajorGridlines = true;

                chart.HasTitle = true;
                chart.ChartTitle.Text = "Time History";
                chart.ChartTitle.Font.Size = 14;

                row = row + 16;

                IAxis axis = chart.Axes[AxisType.Value];
                axis.HasTitle = true;
                axis.AxisTitle.Text = xlsxFileViewModel.HvmRecord.SelectedUnitsString;
            }
            catch (Exception err)
            {
                MsgBox.Show($"ShowLineChart Exceptioned: {err.Message}");
            }
            finally
            {
                workbookView.ReleaseLock();
            }
        }

        /// <summary>
        /// Span runs from 0.05 to 7.85 columns and from row+0.5 to row+14.5 rows. The size is the
        /// difference of the two corner positions.
        /// </summary>
        static IChart AddChart(WorkbookView workbookView, int row)
        {
            // Delete all existing shapes, then add a new chart below the given row.
            IWorksheet ws = workbookView.ActiveWorksheet;
            IWorksheetWindowInfo wsWindowInfo = ws.WindowInfo;
            IShapes shapes = ws.Shapes;
            while (shapes.Count != 0)
                shapes[0].Delete();
            double wbLeft = wsWindowInfo.ColumnToPoints(0.05);
            double wbTop = wsWindowInfo.RowToPoints(row + 0.5);
            double wbRight = wsWindowInfo.ColumnToPoints(7.85);
            double wbBottom = wsWindowInfo.RowToPoints(row + 14.5);
            return shapes.AddChart(wbLeft, wbTop, wbRight - wbLeft, wbBottom - wbTop).Chart;
        }

        /// <summary>
        /// Converts a one-based column number to letters. For 28: (27 % 26) = 1 gives 'B', then (28
        /// − 2) / 26 = 1 gives 'A', so the result is "AB". For 26 the result is "Z". Zero or
        /// negative gives an empty string.
        /// </summary>
        static string ExcelColumnFromNumber(int column)
        {
            string columnString = "";
            decimal columnNumber = column;
            while (columnNumber > 0)
            {
                decimal currentLetterNumber = (columnNumber - 1) % 26;
                char currentLetter = (char)(currentLetterNumber + 65);
                columnString = currentLetter + columnString;
                // Removes the current digit and divides by 26. Decimal division is exact because
                // the subtraction leaves a multiple of 26.
                columnNumber = (columnNumber - (currentLetterNumber + 1)) / 26;
            }
            return columnString;
        }

        /// <summary>
        /// Ratio of physical to logical screen height. For example, 2160 physical over 1728 logical
        /// gives 1.25, which is 125% scaling.
        /// </summary>
        private static float getScalingFactor()
        {
            Graphics g = Graphics.FromHwnd(IntPtr.Zero);
            IntPtr desktop = g.GetHdc();
            int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
            int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
            float screenScalingFactor = (float)PhysicalScreenHeight / (float)LogicalScreenHeight;

            return screenScalingFactor; // 1.25 = 125%
        }

    }
}
