using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.GalviLia;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.MetaData;
using SpreadsheetGear.Windows.Controls;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// A spreadsheet tab: the xlsx file built from an SLM or HVM record (or opened as it is), with
    /// the charts above it. While a file is being translated the same tab, with no file yet, shows
    /// the progress of the translation.
    /// </summary>
    public class XlsxFileViewModel : BaseViewModel
    {
        /// <summary>
        /// How the loading of the chart data ended.
        /// </summary>
        public enum ReturnState { UnSet, Loaded, Cancelled, Failed }

        #region Fields
        private WorkbookView _dataViewSpreadSheet;
        private bool _slmSpreadsheetVisible;
        private bool _hvmSpreadsheetVisible;
        private bool _hvmGraphsVisible;
        private bool _htmlChartsVisible;
        private bool _tabSplitterVisible;
        private GridLength _htmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
        private bool _isLoading;
        private int _spreadsheetLoadingProgress;
        private double _progressBarAnimationSpeed;
        private bool _progressBarIndeterminate;
        private string _spreadsheetLoadingDialogMessage = string.Empty;
        private SlmRecord _modifiedSlmRecord;
        #endregion

        #region Constructors
        /// <summary>
        /// A tab for an existing spreadsheet, or, with no file name, the tab that shows the
        /// progress of a translation until its spreadsheets are open.
        /// </summary>
        public XlsxFileViewModel(string header, string fileName, long fileSize, BaseFileModel baseModel)
            : base(header, ConnectionTypes.Offline)
        {
            FileName = fileName;
            BaseModel = baseModel;
            TabColor = (Color)Application.Current.Resources["TabColorFile"];
            TabType = TabType.Xlsx;

            if (string.IsNullOrEmpty(fileName))
            {
                IsLoading = true;
                if (baseModel is TranslatorModel translator)
                {
                    translator.MWVM.MeterCollection.Add(this);
                    translator.MWVM.SelectedIndex = translator.MWVM.MeterCollection.IndexOf(this);
                }
            }
        }

        public XlsxFileViewModel(string header, SlmRecord slmRecord, string fileName, long fileSize, TranslatorModel translator)
            : this(header, fileName, fileSize, translator)
        {
            SlmRecord = slmRecord;
        }

        public XlsxFileViewModel(string header, HvmRecord hvmRecord, string fileName, long fileSize, TranslatorModel translator)
            : this(header, fileName, fileSize, translator)
        {
            HvmRecord = hvmRecord;
        }
        #endregion

        #region Data
        /// <summary>
        /// The xlsx file the tab shows.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// The model that loads and saves the spreadsheet (a TranslatorModel or an XlsxFileModel).
        /// </summary>
        public BaseFileModel BaseModel { get; private set; }

        public SlmRecord SlmRecord { get; private set; }

        public HvmRecord HvmRecord { get; private set; }

        /// <summary>
        /// The SLM record with the edit bands drawn on the charts applied; null until a band is
        /// edited.
        /// </summary>
        public SlmRecord ModifiedSlmRecord
        {
            get { return _modifiedSlmRecord; }
            private set { Set(ref _modifiedSlmRecord, value, "ModifiedSlmRecord"); }
        }

        /// <summary>
        /// The time-history series of the SLM record the charts offer.
        /// </summary>
        public List<THItemInfo> thOptArr { get; set; }

        public HtmlChartsBridge ChartBridge { get; set; }

        /// <summary>
        /// The HVM time-history chart, once LoadTimeHistoryChart has built it.
        /// </summary>
        public LDChartControl TimeHistoryChart { get; private set; }

        public WorkbookView DataViewSpreadSheet
        {
            get { return _dataViewSpreadSheet; }
        }
        #endregion

        #region Layout
        public bool SlmSpreadsheetVisible
        {
            get { return _slmSpreadsheetVisible; }
            set { Set(ref _slmSpreadsheetVisible, value, "SlmSpreadsheetVisible"); }
        }

        public bool HvmSpreadsheetVisible
        {
            get { return _hvmSpreadsheetVisible; }
            set { Set(ref _hvmSpreadsheetVisible, value, "HvmSpreadsheetVisible"); }
        }

        public bool HvmGraphsVisible
        {
            get { return _hvmGraphsVisible; }
            set { Set(ref _hvmGraphsVisible, value, "HvmGraphsVisible"); }
        }

        public bool HtmlChartsVisible
        {
            get { return _htmlChartsVisible; }
            set { Set(ref _htmlChartsVisible, value, "HtmlChartsVisible"); }
        }

        public bool TabSplitterVisible
        {
            get { return _tabSplitterVisible; }
            set { Set(ref _tabSplitterVisible, value, "TabSplitterVisible"); }
        }

        public GridLength HtmlChartsRowHeight
        {
            get { return _htmlChartsRowHeight; }
            set { Set(ref _htmlChartsRowHeight, value, "HtmlChartsRowHeight"); }
        }
        #endregion

        #region Loading progress
        /// <summary>
        /// True while the progress bar of the tab shows.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            set { Set(ref _isLoading, value, "IsLoading"); }
        }

        public int SpreadsheetLoadingProgress
        {
            get { return _spreadsheetLoadingProgress; }
            set { Set(ref _spreadsheetLoadingProgress, Math.Max(0, Math.Min(100, value)), "SpreadsheetLoadingProgress"); }
        }

        public double ProgressBarAnimationSpeed
        {
            get { return _progressBarAnimationSpeed; }
            set { Set(ref _progressBarAnimationSpeed, value, "ProgressBarAnimationSpeed"); }
        }

        public bool ProgressBarIndeterminate
        {
            get { return _progressBarIndeterminate; }
            set { Set(ref _progressBarIndeterminate, value, "ProgressBarIndeterminate"); }
        }

        public string SpreadsheetLoadingDialogMessage
        {
            get { return _spreadsheetLoadingDialogMessage; }
            set { Set(ref _spreadsheetLoadingDialogMessage, value, "SpreadsheetLoadingDialogMessage"); }
        }

        public void ChangeLoadingMessage(string message, string footer)
        {
            SpreadsheetLoadingDialogMessage = string.IsNullOrEmpty(footer) ? message : message + Environment.NewLine + footer;
        }

        /// <summary>
        /// The exporters report their progress as text: a percentage moves the bar, any other text
        /// replaces the message.
        /// </summary>
        public void SetLoadingProgressBarValue(string progress)
        {
            if (double.TryParse((progress ?? string.Empty).Trim().TrimEnd('%'), out double percent))
                SpreadsheetLoadingProgress = (int)percent;
            else if (!string.IsNullOrEmpty(progress))
                SpreadsheetLoadingDialogMessage = progress;
        }

        /// <summary>
        /// Ends the progress display of the tab with the given header (this tab's own).
        /// </summary>
        public void CloseSpinner(string header)
        {
            if (header == Header)
            {
                IsLoading = false;
                ProgressBarIndeterminate = false;
                SpreadsheetLoadingProgress = 100;
            }
        }
        #endregion

        #region Spreadsheet
        public void SetSpreadsheetDataView(WorkbookView dataViewSpreadSheet)
        {
            _dataViewSpreadSheet = dataViewSpreadSheet;
        }

        /// <summary>
        /// Loads the xlsx file into the spreadsheet view set by SetSpreadsheetDataView.
        /// </summary>
        public Task<bool> LoadXlsxDataDlg()
        {
            if (BaseModel == null || _dataViewSpreadSheet == null)
                return Task.FromResult(false);
            return BaseModel.LoadSpreadsheet(_dataViewSpreadSheet, FileName ?? string.Empty);
        }

        /// <summary>
        /// Called once the workbook is in the view; the tab stops showing progress.
        /// </summary>
        public void WorkbookLoaded()
        {
            if (!string.IsNullOrEmpty(FileName))
                CloseSpinner(Header);
        }

        /// <summary>
        /// Raised by the "report" item of the spreadsheet's context menu; the view opens the report.
        /// </summary>
        public event EventHandler<EventArgs> GenerateReportHandler;

        public void SetUpSpreadsheetRightClickFunctionality()
        {
            if (_dataViewSpreadSheet == null || string.IsNullOrEmpty(FileName))
                return;

            ContextMenu menu = new ContextMenu();

            MenuItem saveAs = new MenuItem() { Header = "Save As..." };
            saveAs.Click += (s, e) => BaseModel.SaveSpreadsheetAs(_dataViewSpreadSheet, FileName, Application.Current.MainWindow);
            menu.Items.Add(saveAs);

            MenuItem openInExcel = new MenuItem() { Header = "Open in Excel" };
            openInExcel.Click += (s, e) => BaseModel.LaunchExcelFile(FileName);
            menu.Items.Add(openInExcel);

            if (SlmRecord != null)
            {
                MenuItem report = new MenuItem() { Header = "Report..." };
                report.Click += (s, e) => GenerateReportHandler?.Invoke(this, EventArgs.Empty);
                menu.Items.Add(report);
            }
            else if (HvmRecord != null)
            {
                MenuItem report = new MenuItem() { Header = "Report..." };
                report.Click += (s, e) =>
                {
                    if (TimeHistoryChart?.LdChartView != null)
                        new PrintHvmReport(this, _dataViewSpreadSheet.ActiveWorkbook, TimeHistoryChart.LdChartView);
                };
                menu.Items.Add(report);
            }

            _dataViewSpreadSheet.ContextMenu = menu;
        }
        #endregion

        #region Charts
        /// <summary>
        /// Time range (ms since 1970) and heat maps the user picked for a large time history;
        /// NaN means the whole record.
        /// </summary>
        public double NewStartTime { get; set; } = double.NaN;
        public double NewEndTime { get; set; } = double.NaN;
        public bool RunHeatmaps { get; set; } = true;

        public CancellationTokenSource CancelSource { get; set; }

        public ReturnState LoadingResult { get; private set; } = ReturnState.UnSet;

        /// <summary>
        /// Hands the series of the SLM time history to the charts page: one series per metric and,
        /// when heat maps are wanted, one per octave option; a gap in the time stamps becomes a
        /// break of the time axis.
        /// </summary>
        public void LoadChartData()
        {
            if (CancelSource == null)
                CancelSource = new CancellationTokenSource();
            CancellationToken token = CancelSource.Token;
            try
            {
                if (SlmRecord == null || ChartBridge == null || thOptArr == null)
                {
                    LoadingResult = ReturnState.Failed;
                    return;
                }

                var series = new List<ChartSeries>();
                foreach (THItemInfo item in thOptArr)
                {
                    bool isOba = item.type == THOptionType.OBA_11 || item.type == THOptionType.OBA_13;
                    if (isOba && !RunHeatmaps)
                        continue;
                    series.Add(new ChartSeries() { type = isOba ? "heatmap" : "line", name = item.Name, visible = true, unitType = isOba ? 1 : 0 });
                }
                token.ThrowIfCancellationRequested();

                var breaks = new List<ChartBreaks>();
                var records = SlmRecord.THMngr.THRecs;
                double period = SlmRecord.GetTimeHistorySamplePeriod();
                for (int i = 1; i < records.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    double from = records[i - 1].TimeStamp * 1000.0;
                    double to = records[i].TimeStamp * 1000.0;
                    if (!double.IsNaN(NewStartTime) && to < NewStartTime)
                        continue;
                    if (!double.IsNaN(NewEndTime) && from > NewEndTime)
                        break;
                    if (period > 0 && to - from > 2 * period)
                        breaks.Add(new ChartBreaks(from, to, period));
                }

                ChartBridge.chartSeries = series.ToArray();
                ChartBridge.chartBreaks = breaks.ToArray();
                LoadingResult = ReturnState.Loaded;
            }
            catch (OperationCanceledException)
            {
                LoadingResult = ReturnState.Cancelled;
            }
        }

        /// <summary>
        /// Builds the HVM time-history chart (RMS and peak of X, Y, Z and their sum) in the given
        /// container.
        /// </summary>
        public void LoadTimeHistoryChart(int numMetrics, Grid container)
        {
            if (HvmRecord == null || container == null)
                return;

            var data = new List<TimeHistPointModel>();
            foreach (H1IntervalData sample in HvmRecord.HVMSampleData)
            {
                var point = new TimeHistPointModel(numMetrics) { TimeStamp = sample.TimeStamp };
                double[] values = sample.GetLevels();
                Array.Copy(values, point.Metrics, Math.Min(numMetrics, values.Length));
                data.Add(point);
            }

            TimeHistoryChart = new LDChartControl(HvmRecord)
            {
                TimeHistoryData = data,
                // No spaces: LDChartView cuts a hidden series' label at its first space.
                SeriesNames = new List<string> { "RMS-X", "Peak-X", "RMS-Y", "Peak-Y", "RMS-Z", "Peak-Z", "RMS-Sum", "Peak-Sum" }.Take(numMetrics).ToList()
            };
            TimeHistoryChart.BuildChart(container, FileName);
        }

        /// <summary>
        /// Applies an edit band drawn on the charts to a copy of the SLM record, which the report
        /// then shows beside the original.
        /// </summary>
        public void UpdateEditBand(EditBandInfo band)
        {
            if (SlmRecord == null || band == null)
                return;

            if (ModifiedSlmRecord == null)
                ModifiedSlmRecord = SlmRecord.CopyWithOwnMetaRecord();
            ModifiedSlmRecord.MetaRec.EditBandBlock.Add(band);
            ModifiedSlmRecord.MetaRec.IsModified = true;
        }
        #endregion
    }
}
