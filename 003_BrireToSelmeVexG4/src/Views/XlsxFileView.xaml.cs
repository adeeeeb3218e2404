/*
 * Shows one opened file as a spreadsheet plus charts: a SpreadsheetGear sheet for the view model's
 * SlmRecord or HvmRecord, an embedded CefSharp page of HTML charts for SlmRecord data, and OBA
 * heat maps plus a time-history chart for HvmRecord data. The constructor registers two bridge
 * objects with the browser, and their events (band edits, report requests, height changes) come
 * back here and are queued onto the dispatcher. OnLoaded chooses which sheet and chart areas are
 * visible, awaits the view model's workbook load, then builds the heat maps. When the chart page
 * finishes loading, the browser's loading handler weighs the number of points to draw against
 * registry limits and may ask the user to narrow the time range before the chart data loads. Sheet
 * edits are allowed only on rows Utility.IsSpreadSheetRowEditable accepts, range changes copy
 * general info from the sheet back into the record, and UserControl_Unloaded undoes the
 * subscriptions and releases the sheets, browser and audio.
 */
using CefSharp;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xaml;
using System.Web.UI.WebControls;
using System.Diagnostics;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using Extensions = BrireTo.SelmeVex.LDCommon.Helpers.Extensions;
using IDataObject = System.Windows.IDataObject;
using BrireTo.SelmeVex.LDCommon.MetaData;
using Window = System.Windows.Window;
using static BrireTo.SelmeVex.G4.Utilities.Utility;
using static BrireTo.SelmeVex.LDCommon.Graphics.ColorMap;

namespace BrireTo.SelmeVex.G4.Views{
    public partial class XlsxFileView : UserControl
    {
        
        /// <summary>
        /// Metric count passed to vm.LoadTimeHistoryChart when an HvmRecord is loaded.
        /// </summary>
        const int NUM_TH_METRICS = 8;
        /// <summary>
        /// Metric count passed to every LoadObaHeatMaps call, for both full and third heat maps on
        /// each axis.
        /// </summary>
        const int NUM_OBA_METRICS = 2;
        // Same ORder as SlmMeasProperties.TimeHistoryPeriod
        static readonly double[] TIMEHISTORY_PERIOD = new[]
        { 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 15000,
            20000, 30000, 60000, 120000, 300000, 600000, 900000,
            1200000, 1800000, 3600000, 86400000, 2.5, 5, 10};
        /// <summary>
        /// Written by CreateLOD on each call and read by nothing else shown; because it is static,
        /// every instance of this view shares the same value, which starts at 1.
        /// </summary>
        private static int fullToCompRatio = 1;

        /// <summary>
        /// Eight heat map view models, one per axis (X, Y, Z, Sum) for each of FullOba and
        /// ThirdOba. OnLoaded creates them only for an HvmRecord with timestamps and the matching
        /// flag, so any of them can stay null; Unloaded clears all of them.
        /// </summary>
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel xObaFullViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel yObaFullViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel zObaFullViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel sumObaFullViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel xObaThirdViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel yObaThirdViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel zObaThirdViewModel;
        private BrireTo.SelmeVex.G4.ViewModels.ObaHeatMapViewModel sumObaThirdViewModel;
        /// <summary>
        /// Exposed to the chart page as "htmlChartsBridge". For SlmRecord files it is also stored
        /// on the view model as ChartBridge, which GenerateReportHandler passes to the report
        /// dialog.
        /// </summary>
        private HtmlChartsBridge htmlChartsBridge;
        /// <summary>
        /// Exposed to the chart page as "playerBridge"; its sources come from the session log's
        /// audio in OnLoaded, and Unloaded stops it.
        /// </summary>
        private BrireTo.SelmeVex.G4.Core.AudioPlayerBridge audioPlayerBridge;
        
        public XlsxFileView()
        {
            // InitializeComponent must run first, because HtmlChartsBrowser and the other named
            // controls are created by it.
            InitializeComponent();
            htmlChartsBridge = new HtmlChartsBridge();
            audioPlayerBridge = new BrireTo.SelmeVex.G4.Core.AudioPlayerBridge();
            HtmlChartsBrowser.RequestHandler = new RequestHandler();
            // Both objects are registered here, before OnLoaded sets the browser's Address, so
            // they are in place when the chart page loads.
            HtmlChartsBrowser.RegisterJsObject("htmlChartsBridge", htmlChartsBridge);
            HtmlChartsBrowser.RegisterJsObject("playerBridge", audioPlayerBridge);
            // These three subscriptions are undone in UserControl_Unloaded; an event subscription
            // lets the bridge hold a reference to this view.
            htmlChartsBridge.EditBandChanged += EditBandChanged_Received;
            htmlChartsBridge.GenerateReportHandler += GenerateReportHandler;
            htmlChartsBridge.HeightChanged += HtmlChartsBridge_HeightChanged;
        }
        /// <summary>
        /// Holds the start-time dialog opened by the loading handler so Unloaded can close it if
        /// the tab goes away while it is open.
        /// </summary>
        PickStartTime _pickStartTime = null;

        /// <summary>
        /// The page reports the height it needs. The new height is applied through BeginInvoke
        /// because the bridge event may be raised off the UI thread. 20 pixels are added, so a
        /// report of 480 gives a browser 500 high.
        /// </summary>
        private void HtmlChartsBridge_HeightChanged(object sender, BrowserHeightNeedsChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                HtmlChartsBrowser.Height = e.NewHeight + 20;
            }));
        }

        /// <summary>
        /// Public entry that takes the same path as a report request from the bridge or from the
        /// view model.
        /// </summary>
        public void GenerateReport()
        {
            GenerateReportHandler(this, EventArgs.Empty);
        }
        /// <summary>
        /// Subscribed to the bridge in the constructor and to the view model in OnLoaded. The
        /// dialog is queued with BeginInvoke rather than shown inline, so whoever raised the event
        /// is not held up by the modal ShowDialog. It is owned by the window that contains this
        /// control, and it reads viewModel only when the queued action runs.
        /// </summary>
        private void GenerateReportHandler(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var frm = new PrintSlmReport(viewModel.SlmRecord, viewModel.ModifiedSlmRecord, viewModel.ChartBridge)
                {
                    Owner = Window.GetWindow(this)
                };
                frm.ShowDialog();
            }));
        }

        /// <summary>
        /// Is null when DataContext is not an XlsxFileViewModel, and from the end of
        /// UserControl_Unloaded on, once DataContext has been cleared.
        /// </summary>
        public XlsxFileViewModel viewModel => this.DataContext as XlsxFileViewModel;
        /// <summary>
        /// Releases the spreadsheets, browser, audio and bridge handlers. The fields are set to
        /// null so that a second Unloaded event skips what is already gone. The view model is the
        /// one kept when loaded: a closed tab's DataContext is already disconnected here.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Closes the start-time dialog if the tab is unloaded while it is still open.
            if (_pickStartTime != null)
            {
                _pickStartTime.Close();
                _pickStartTime = null;
            }
            // Both workbook views are disposed here. After this, the CellBeginEdit and
            // RangeChanged handlers cannot run against them.
            if (slmDataViewSpreadSheet != null)
            {
                slmDataViewSpreadSheet.Dispose();
                slmDataViewSpreadSheet = null;
            }
            if (hvmDataViewSpreadSheet != null)
            {
                hvmDataViewSpreadSheet.Dispose();
                hvmDataViewSpreadSheet = null;
            }


            // Detaching these three handlers removes the bridge's references to this view before
            // the field is dropped.
            if (htmlChartsBridge != null)
            {
                htmlChartsBridge.EditBandChanged -= EditBandChanged_Received;
                htmlChartsBridge.GenerateReportHandler -= GenerateReportHandler;
                htmlChartsBridge.HeightChanged -= HtmlChartsBridge_HeightChanged;
                htmlChartsBridge = null;
            }
            if (audioPlayerBridge != null)
            {
                audioPlayerBridge.Stop();
                audioPlayerBridge = null;
            }
            // The browser is disposed after its bridges are detached, and the field is nulled so a
            // repeated Unloaded skips it.
            if (HtmlChartsBrowser != null)
            {
                HtmlChartsBrowser.Dispose();
                HtmlChartsBrowser = null;
            }

            this.xObaFullViewModel = null;
            this.yObaFullViewModel = null;
            this.zObaFullViewModel = null;
            this.sumObaFullViewModel = null;
            this.xObaThirdViewModel = null;
            this.yObaThirdViewModel = null;
            this.zObaThirdViewModel = null;
            this.sumObaThirdViewModel = null;

            // Removes the handler from the view model it was added to in OnLoaded, which may
            // differ from the current DataContext.
            if (loadedViewModel != null)
                loadedViewModel.GenerateReportHandler -= GenerateReportHandler;
            loadedViewModel = null;
            DataContext = null;
            // Drops the annotation delegate that OnLoaded created and added to every heat map
            // view.
            this.handler = null;
        }
        /// <summary>
        /// One delegate instance for OnAnnotationChangedEvent. It is created in OnLoaded and added
        /// to the rms and peak heat map views of each heat map view model built there.
        /// </summary>
        BrireTo.SelmeVex.LDCommon.Utilities.AnnotationChangedEvent handler = null;
        /// <summary>
        /// The view model captured at load. Unloaded and the catch block in OnLoaded use it rather
        /// than the DataContext, which can change or be cleared.
        /// </summary>
        XlsxFileViewModel loadedViewModel;
        /// <summary>
        /// Runs in order: choose visible areas and the sheet to bind, await LoadXlsxDataDlg, build
        /// heat maps and the time-history chart for HvmRecord files, then set up right-click
        /// handling and finish the workbook. Because it is async void, every exception is caught
        /// inside and reported in a message box instead of reaching the caller.
        /// </summary>
        public async void OnLoaded(Object sender, RoutedEventArgs e)
        {
            try
            {
                // loadedViewModel is set before anything that can throw, so the catch block can
                // still close the spinner.
                var vm = loadedViewModel = viewModel;
                handler = this.OnAnnotationChangedEvent;
                // Shown by default; the branches below turn it off when there is nothing to split.
                vm.TabSplitterVisible = true;
                vm.GenerateReportHandler += GenerateReportHandler;
                HtmlChartsBrowser.PreviewMouseWheel += HtmlChartsBrowser_PreviewMouseWheel;
                // The layout steps run only when the event comes from an XlsxFileView; otherwise
                // execution goes straight to the right-click setup at the end.
                if (sender is XlsxFileView cntrl)
                {
                    
                    // SlmRecord takes priority: if it is set, the HvmRecord branch is not
                    // considered.
                    if (vm.SlmRecord != null)
                    {
                        vm.ChartBridge = this.htmlChartsBridge;
                        vm.SlmSpreadsheetVisible = true;
                        vm.HvmSpreadsheetVisible = false;
                        vm.SetSpreadsheetDataView(cntrl.slmDataViewSpreadSheet);
                        // The chart row is shown only when there is something to plot over time:
                        // more than one TH record, or more than one Oba11 or Oba13 value. For
                        // example, a file with one TH record and no OBA values gets no chart row.
                        if (vm.SlmRecord.THMngr.NumTHRecords > 1 || vm.SlmRecord.THMngr.NumOba11Vals > 1 || vm.SlmRecord.THMngr.NumOba13Vals > 1)
                        {
                            vm.HtmlChartsVisible = true;
                            vm.TabSplitterVisible = true;
                            SizeChartsRow(vm);
                            // Audio sources are set before the page address, so the player bridge
                            // has its data when the page asks for it.
                            audioPlayerBridge.SetSources(vm.SlmRecord.SessionLog.AudioData);
                            // The charts page, served by the Setup Manager's HLD beside the report
                            // page; once it has loaded, LoadingStateChanged hands it the chart data.
                            HtmlChartsBrowser.Address = $"http://localhost:{App.SetupManagerPort}/{Lang.Language}/reports/SlmCharts.html";
                        }
                        else
                        {
                            // Without charts the row height is forced to 0 so the sheet fills the
                            // view.
                            vm.HtmlChartsVisible = false;
                            vm.TabSplitterVisible = false;
                            vm.HtmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
                        }
                        
                    }
                    else if (vm.HvmRecord != null)
                    {
                        // HvmRecord files never show the HTML chart page; they use the heat maps
                        // and time-history chart built after loading.
                        vm.HvmSpreadsheetVisible = true;
                        vm.SlmSpreadsheetVisible = false;
                        
                        vm.HvmGraphsVisible = true;
                        vm.HtmlChartsVisible = false;
                        vm.HtmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
                        // With time slots the HVM sheet is bound. With none, the record is shown
                        // in the SLM sheet; slmDataViewSpreadSheet_CellBeginEdit still applies the
                        // HVM rules there.
                        if (vm.HvmRecord.NumberOfTimeSlots > 0)
                        {
                            vm.SetSpreadsheetDataView(cntrl.hvmDataViewSpreadSheet);
                            SizeChartsRow(vm);

                        }
                        else
                        {
                            vm.TabSplitterVisible = false;
                            vm.HvmSpreadsheetVisible = false;
                            vm.SlmSpreadsheetVisible = true;
                            vm.SetSpreadsheetDataView(cntrl.slmDataViewSpreadSheet);
                        }
                    }
                    else
                    {
                        // With neither record set, the SLM sheet is bound by default.
                        vm.SlmSpreadsheetVisible = true;
                        vm.SetSpreadsheetDataView(cntrl.slmDataViewSpreadSheet);
                    }
                    // The code after this await resumes on the UI thread, so the heat map
                    // containers and chart visibilities below are touched from the dispatcher.
                    await vm.LoadXlsxDataDlg();
                    
                    if (vm.HvmRecord != null)
                    {

                        // Heat maps need the FullOba or ThirdOba flag and at least one timestamp.
                        // Failing either test, all eight chart groups are collapsed.
                        if (vm.HvmRecord.FullOba || vm.HvmRecord.ThirdOba)
                        {
                            if (vm.HvmRecord.TimeStamp.Count() > 0)
                            {
                                if (vm.HvmRecord.FullOba)
                                {
                                    // Each axis gets its own view model over the same HvmRecord,
                                    // drawing into its own container.
                                    xObaFullViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    xObaFullViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, XObaFullChartsContainer, vm.FileName, LDAxis.X, ObaType.FullOba);
                                    yObaFullViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    yObaFullViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, YObaFullChartsContainer, vm.FileName, LDAxis.Y, ObaType.FullOba);
                                    zObaFullViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    zObaFullViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, ZObaFullChartsContainer, vm.FileName, LDAxis.Z, ObaType.FullOba);
                                    sumObaFullViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    sumObaFullViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, SumObaFullChartsContainer, vm.FileName, LDAxis.Sum, ObaType.FullOba);
                                    // Subscribing every rms and peak view lets an annotation
                                    // change in any one heat map redraw all of them through
                                    // OnAnnotationChangedEvent.
                                    xObaFullViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    xObaFullViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    yObaFullViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    yObaFullViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    zObaFullViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    zObaFullViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    sumObaFullViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    sumObaFullViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                }
                                else
                                {
                                    // Only the full charts are collapsed here; the third charts
                                    // depend on the separate ThirdOba test below.
                                    XObaFullCharts.Visibility = Visibility.Collapsed;
                                    YObaFullCharts.Visibility = Visibility.Collapsed;
                                    ZObaFullCharts.Visibility = Visibility.Collapsed;
                                    SumObaFullCharts.Visibility = Visibility.Collapsed;
}
                                    // Tested independently of FullOba, so a record with both flags
                                    // builds all eight view models.
                                    if (vm.HvmRecord.ThirdOba)
                                {
                                    xObaThirdViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    xObaThirdViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, XObaThirdChartsContainer, vm.FileName, LDAxis.X, ObaType.ThirdOba);
                                    yObaThirdViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    yObaThirdViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, YObaThirdChartsContainer, vm.FileName, LDAxis.Y, ObaType.ThirdOba);
                                    zObaThirdViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    zObaThirdViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, ZObaThirdChartsContainer, vm.FileName, LDAxis.Z, ObaType.ThirdOba);
                                    sumObaThirdViewModel = new ObaHeatMapViewModel(vm.HvmRecord);
                                    sumObaThirdViewModel.LoadObaHeatMaps(NUM_OBA_METRICS, SumObaThirdChartsContainer, vm.FileName, LDAxis.Sum, ObaType.ThirdOba);
                                    xObaThirdViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    xObaThirdViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    yObaThirdViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    yObaThirdViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    zObaThirdViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    zObaThirdViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                    sumObaThirdViewModel.rmsMelvaNia.heatmapView.updateNotes += handler;
                                    sumObaThirdViewModel.peakMelvaNia.heatmapView.updateNotes += handler;
                                }
                                else
                                {
                                    XObaThirdCharts.Visibility = Visibility.Collapsed;
                                    YObaThirdCharts.Visibility = Visibility.Collapsed;
                                    ZObaThirdCharts.Visibility = Visibility.Collapsed;
                                    SumObaThirdCharts.Visibility = Visibility.Collapsed;
                                }
                            }
                            else
                            {
                                XObaFullCharts.Visibility = Visibility.Collapsed;
                                YObaFullCharts.Visibility = Visibility.Collapsed;
                                ZObaFullCharts.Visibility = Visibility.Collapsed;
                                SumObaFullCharts.Visibility = Visibility.Collapsed;
                                XObaThirdCharts.Visibility = Visibility.Collapsed;
                                YObaThirdCharts.Visibility = Visibility.Collapsed;
                                ZObaThirdCharts.Visibility = Visibility.Collapsed;
                                SumObaThirdCharts.Visibility = Visibility.Collapsed;
                            }
                        }
                        else
                        {
                            XObaFullCharts.Visibility = Visibility.Collapsed;
                            YObaFullCharts.Visibility = Visibility.Collapsed;
                            ZObaFullCharts.Visibility = Visibility.Collapsed;
                            SumObaFullCharts.Visibility = Visibility.Collapsed;
                            XObaThirdCharts.Visibility = Visibility.Collapsed;
                            YObaThirdCharts.Visibility = Visibility.Collapsed;
                            ZObaThirdCharts.Visibility = Visibility.Collapsed;
                            SumObaThirdCharts.Visibility = Visibility.Collapsed;
                        }

                        // Loaded for any HvmRecord, whatever its OBA flags or timestamp count.
                        vm.LoadTimeHistoryChart(NUM_TH_METRICS, TimeHistoryChart);
                    }
                }
                // Runs for every record kind after the load has finished, including when the
                // sender was not this control.
                vm.SetUpSpreadsheetRightClickFunctionality();
                vm.WorkbookLoaded();
                // While the header still carries the building-spreadsheets text, the spinner is
                // left open.
                if (!viewModel.Header.Contains(LDCommon.Properties.Resources.GIDS_BUILDING_SPREADSHEETS))
                {
                    viewModel.CloseSpinner(viewModel.Header);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception message in a modal box, then closes the spinner under the
                // same header rule as the normal path.
                MsgBox.Show(string.Format(LDCommon.Properties.Resources.GIDS_SPREADSHEET_FAILED_OPEN, ex.Message), LDCommon.Properties.Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                if (loadedViewModel != null && !loadedViewModel.Header.Contains(LDCommon.Properties.Resources.GIDS_BUILDING_SPREADSHEETS))
                    loadedViewModel.CloseSpinner(loadedViewModel.Header);
            }
        }

        /// <summary>
        /// Gives the charts row half the view's height. A tab opened behind another is collapsed
        /// and has no height yet, so its row is sized when the tab is first shown, unless its
        /// charts have been dropped meanwhile.
        /// </summary>
        private void SizeChartsRow(XlsxFileViewModel vm)
        {
            // For example, a view 800 pixels high gives the chart row 400.
            if (ChartAndSpSheet.ActualHeight > 0)
            {
                vm.HtmlChartsRowHeight = new GridLength(ChartAndSpSheet.ActualHeight / 2, GridUnitType.Pixel);
                return;
            }
            // The handler removes itself on its first call, so it runs once. The recursive call
            // re-checks ActualHeight and subscribes again if the height is still 0.
            SizeChangedEventHandler shown = null;
            shown = (s, e) =>
            {
                ChartAndSpSheet.SizeChanged -= shown;
                // Skipped if the chart row has been turned off since the handler was added, for
                // example by a cancelled graph.
                if (vm.TabSplitterVisible)
                    SizeChartsRow(vm);
            };
            ChartAndSpSheet.SizeChanged += shown;
        }

        /// <summary>
        /// Passes the wheel delta to the browser's parent so the view scrolls while the pointer is
        /// over the chart page. The parent must be a ScrollViewer, otherwise the cast throws.
        /// </summary>
        private void HtmlChartsBrowser_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            Extensions.ScrollToDelta((ScrollViewer)HtmlChartsBrowser.Parent, e.Delta);
        }
        /// <summary>
        /// Treats data as rows of obaLen values and folds each group of fullToCompRatio consecutive
        /// rows into one row, keeping the largest value per column. The ratio is rows / width in
        /// integer division, at least 1. Example: 12 values with obaLen 3 are 4 rows; with width 2
        /// the ratio is max(4/2,1) = 2, giving 6 values (2 rows). data.Length must be a multiple of
        /// obaLen, and obaLen and width must be non-zero.
        /// </summary>
        private static double[] CreateLOD(double[] data, int width, int obaLen)
        {
            int metricLen = obaLen;
            int rangeLen = data.Length;
            fullToCompRatio = Math.Max((data.Length / obaLen) / width, 1);
            // The array starts empty; the Concat calls below append each folded row to it.
            double[] compressed = new double[0];
            double[] rep = new double[metricLen];
            int rowCtr = 1;
            for (int mi = 0; mi < rangeLen;)
            {
                for(int ri=0; ri<metricLen; ri++)
                {
                    // A slot holding 0 counts as empty and takes the next value even if that value
                    // is smaller, so a zero never survives as a maximum once another value
                    // arrives.
                    if(rep[ri] == 0 || data[mi]>rep[ri])
                        rep[ri] = data[mi];
                    mi++;
                }
                
                // rowCtr counts the rows read into rep, so every group holds ratio rows.
                if (rowCtr == fullToCompRatio)
                {
                    rowCtr = 0;
                    // The finished group is appended, and a fresh zeroed rep starts the maxima for
                    // the next group.
                    compressed = compressed.Concat(rep).ToArray();
                    rep = new double[metricLen];
                }
                rowCtr++;                
            }
            // The last, partial, group is appended; none is left when the data ended exactly on a
            // group boundary.
            if (rowCtr > 1)
            {
                // Example: 3 rows with ratio 2. Row 1 moves rowCtr to 2, row 2 appends and resets
                // rowCtr to 1, row 3 moves it to 2, so the one-row tail is appended here and the
                // result is 2 rows.
                compressed = compressed.Concat(rep).ToArray();
            }
            return compressed;
        }
        /// <summary>
        /// Returns the Windows "Memory / Available Bytes" counter reading, using a new counter on
        /// each call.
        /// </summary>
        float GetAvailableBytes()
        {
            PerformanceCounter ramCounter;
            ramCounter = new PerformanceCounter("Memory", "Available Bytes");
            return ramCounter.NextValue();
        }

        /// <summary>
        /// Acts only once loading has finished with a document present. The work is queued on the
        /// browser's dispatcher because the event may be raised off the UI thread.
        /// </summary>
        private void HtmlChartsBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.Browser.IsLoading)
            {
                if (e.Browser.HasDocument)
                {
                    
                    HtmlChartsBrowser.Dispatcher.BeginInvoke(new Action(() =>
                    {

                        var record = this.viewModel.SlmRecord;
                        if (record != null && record.THMngr != null && record.THMngr.THRecs != null)
                        {
                            var thDataRecords = record.THMngr.THRecs;

                            // The options list is rebuilt on each page load. OBA_11 and OBA_13
                            // entries count as OBA and TH entries as graph metrics; any other type
                            // is counted in neither.
                            viewModel.thOptArr = TimeHistoryOptions.BuildTHItemInfoList(record, true);
                            int numGraphMetrics = 0;
                            int numOba = 0;
                            for (int i = 0, i_Max = viewModel.thOptArr.Count; i < i_Max; i++)
                            {
                                if (viewModel.thOptArr[i].type == THOptionType.OBA_11)
                                {
                                    numOba++;
                                }
                                else if (viewModel.thOptArr[i].type == THOptionType.OBA_13)
                                {
                                    numOba++;
                                }
                                else if (viewModel.thOptArr[i].type == THOptionType.TH)
                                {
                                    numGraphMetrics++;
                                }
                            }
                            if (thDataRecords != null && thDataRecords.Count > 0)
                            {
                                var vm = viewModel;
                                // For example, 50,000 records with 6 metrics and 2 OBA give
                                // 400,000 points. That is not above the default low limit of
                                // 400,000, so the data loads without asking; 60,000 records give
                                // 480,000 and trigger the question.
                                var numPts = thDataRecords.Count * (numGraphMetrics + numOba);
                                // Limits come from the registry under "Graphing", with string
                                // defaults parsed as int. A non-numeric registry value makes Parse
                                // throw.
                                var maxLowPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxLowPoints", "400000"));
                                var maxHighPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxHighPoints", "3500000"));
                                var maxObaPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxObaPoints", "180000"));
                                // The same registry keys are read again, so only the defaults
                                // differ in a 64-bit process: a larger high limit and OBA limit,
                                // with the same low limit.
                                if (Environment.Is64BitProcess)
                                {
                                    maxLowPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxLowPoints", "400000"));
                                    maxHighPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxHighPoints", "8000000"));
                                    maxObaPoints = Int32.Parse(RegistryAccess.Get<string>("Graphing", "maxObaPoints", "300000"));
                                }
                                // Too many points overall, or OBA data with more records than the
                                // OBA limit, opens the modal start-time dialog. It is modal, so
                                // its answers are stored before LoadChartData starts below.
                                if (numPts > maxHighPoints || (numOba > 0 && thDataRecords.Count > maxObaPoints))
                                {
                                    try
                                    {
                                        // The period index must fall within TIMEHISTORY_PERIOD,
                                        // whose order follows SlmMeasProperties.TimeHistoryPeriod;
                                        // an index out of range throws into the catch below.
                                        // Timestamps are multiplied by 1000 before they reach the
                                        // dialog.
                                        var period = TIMEHISTORY_PERIOD[record.MeasProperties.TimeHistoryPeriod.data];
                                        _pickStartTime = new PickStartTime(thDataRecords[0].TimeStamp * 1000,
                                                                            thDataRecords[thDataRecords.Count - 1].TimeStamp * 1000, numOba, numGraphMetrics,
                                                                            TIMEHISTORY_PERIOD[record.MeasProperties.TimeHistoryPeriod.data]);
                                        _pickStartTime.Owner = Application.Current.MainWindow;
                                        _pickStartTime.ShowDialog();
                                        if (_pickStartTime.CancelGraphs)
                                        {
                                            // A token source is created if the view model has
                                            // none, so Cancel always has one to act on.
                                            if(viewModel.CancelSource == null)
                                                viewModel.CancelSource = new CancellationTokenSource(0);
                                            viewModel.CancelSource.Cancel();
                                            vm.HtmlChartsVisible = false;
                                            vm.TabSplitterVisible = false;
                                            vm.HtmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
                                        }
                                        else
                                        {
                                            // These choices are read by LoadChartData, which
                                            // starts after this block.
                                            viewModel.RunHeatmaps = _pickStartTime.IncludeOba;
                                            viewModel.NewStartTime = _pickStartTime.StartTime;
                                            viewModel.NewEndTime = _pickStartTime.EndTime;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure here is only written to the console; execution
                                        // still reaches LoadChartData with no narrowed range.
                                        Console.WriteLine(ex.StackTrace);
                                    }
                                }
                                else if(numPts > maxLowPoints)
                                {
                                    //Looks like it is taking to long so will ask if you want to continue and allow to cancel if it is taking too long.
                                    Task.Run(() =>
                                    {
                                        // The question runs on a separate task while LoadChartData
                                        // starts at the same time, so the answer only matters if
                                        // loading is still in progress.
                                        AskForWhatToGraph(vm);
                                    });
                                }
                                Task.Run(() => vm.LoadChartData());
                            }
                            else
                            {
                                // No TH records means no charts: the chart page and splitter are
                                // hidden.
                                viewModel.HtmlChartsVisible = false;
                                viewModel.TabSplitterVisible = false;
                            }
                        }

                    }));
                }
            }
        }
        /// <summary>
        /// Yes leaves loading alone. Cancel hides the chart row and cancels the view model's token.
        /// No turns off heat maps and hides the chart row only when there is at most one TH record.
        /// Each answer acts only while LoadingResult is still UnSet, since loading may already have
        /// finished.
        /// </summary>
        void AskForWhatToGraph(XlsxFileViewModel vm)
        {
            var result = MsgBox.Show(LDCommon.Properties.Resources.GIDS_GraphWarningTakingTooLong,
                                     LDCommon.Properties.Resources.GIDS_WARNING, MessageBoxButton.YesNoCancel, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None,
                                     MsgBox.DontShowList.ShowAlways);
            if (result == MessageBoxResult.Cancel)
            {
                if(vm.LoadingResult == XlsxFileViewModel.ReturnState.UnSet)
                {
                    vm.HtmlChartsVisible = false;
                    vm.TabSplitterVisible = false;
                    vm.HtmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
                    vm.CancelSource.Cancel();
                }
                
            }
            else if(result == MessageBoxResult.No)
            {
                if (vm.LoadingResult == XlsxFileViewModel.ReturnState.UnSet)
                {
                    if (vm.SlmRecord.THMngr.NumTHRecords <= 1)
                    {
                        vm.HtmlChartsVisible = false;
                        vm.TabSplitterVisible = false;
                        vm.HtmlChartsRowHeight = new GridLength(0, GridUnitType.Pixel);
                    }
                    vm.RunHeatmaps = false;
                }

            }
        }
        
        /// <summary>
        /// Refreshes annotations on every heat map and on the time-history chart after any one of
        /// them changes. A file with only full or only third octave data has no view models for
        /// the other band width.
        /// </summary>
        private void OnAnnotationChangedEvent(object sender, BrireTo.SelmeVex.LDCommon.Utilities.AnnotationChangedEventArgs e)
        {
            
            xObaFullViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            xObaFullViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            yObaFullViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            yObaFullViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            zObaFullViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            zObaFullViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            sumObaFullViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            sumObaFullViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            xObaThirdViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            xObaThirdViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            yObaThirdViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            yObaThirdViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            zObaThirdViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            zObaThirdViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            sumObaThirdViewModel?.rmsMelvaNia.heatmapView.UpdateAnnotations();
            sumObaThirdViewModel?.peakMelvaNia.heatmapView.UpdateAnnotations();
            // Read through viewModel, so the DataContext must still be set when an annotation
            // changes.
            viewModel.TimeHistoryChart.LdChartView.UpdateAnnotations();
        } 

        /// <summary>
        /// Refuses the edit unless the selected address is in a row that IsSpreadSheetRowEditable
        /// allows for the HvmRecord.
        /// </summary>
        private void hvmDataViewSpreadSheet_CellBeginEdit(object sender, CellBeginEditEventArgs e)
        {
            var address = hvmDataViewSpreadSheet.RangeSelection.Address;
            e.Cancel = !Utility.IsSpreadSheetRowEditable(address, hvmDataViewSpreadSheet.ActiveWorksheet, viewModel.HvmRecord);
        }

        private void slmDataViewSpreadSheet_CellBeginEdit(object sender, CellBeginEditEventArgs e)
        {
            var address = slmDataViewSpreadSheet.RangeSelection.Address;
            // An HVM record without samples is shown in this sheet too, under the HVM rules.
            e.Cancel = viewModel.HvmRecord != null
                ? !Utility.IsSpreadSheetRowEditable(address, slmDataViewSpreadSheet.ActiveWorksheet, viewModel.HvmRecord)
                : !Utility.IsSpreadSheetRowEditable(address, slmDataViewSpreadSheet.ActiveWorksheet, viewModel.SlmRecord);
        }

        /// <summary>
        /// For an SlmRecord the sheet-to-record update is delegated to SlmGeneralInfoUpdater. For
        /// an HvmRecord, four header fields are read from column B at the record's row numbers (a
        /// UserRow of 3 reads B3). A field is written back, and IsModified set, only when its text
        /// differs, so an edit elsewhere leaves the flag unchanged.
        /// </summary>
        private void GetGeneralInfoFromSpreadsheet()
        {
            if(viewModel?.SlmRecord != null)
            {
                viewModel.BaseModel.SlmGeneralInfoUpdater(slmDataViewSpreadSheet, viewModel?.SlmRecord);
            }
            else if (viewModel?.HvmRecord != null)
            {
                try
                {
                    // The workbook lock is held while the cells are read and released in finally,
                    // even if a read throws. The sheet is the one the record is shown in.
                    viewModel.DataViewSpreadSheet.GetLock();                
                    IRange cells = viewModel.DataViewSpreadSheet.ActiveWorksheet.Cells;
                    var user = cells[@"B" + viewModel.HvmRecord.UserRow].Text;
                    var location = cells[@"B" + viewModel.HvmRecord.LocationRow].Text;
                    var jobDescription = cells[@"B" + viewModel.HvmRecord.JobDescriptionRow].Text;
                    var note = cells[@"B" + viewModel.HvmRecord.NoteRow].Text;
                    if (user != viewModel.HvmRecord.User)
                    {
                        viewModel.HvmRecord.User = user;
                        viewModel.HvmRecord.IsModified = true;
                    }
                    if (location != viewModel.HvmRecord.Location)
                    {
                        viewModel.HvmRecord.Location = location;
                        viewModel.HvmRecord.IsModified = true;
                    }
                    if (jobDescription != viewModel.HvmRecord.JobDescription)
                    {
                        viewModel.HvmRecord.JobDescription = jobDescription;
                        viewModel.HvmRecord.IsModified = true;
                    }
                    if (note != viewModel.HvmRecord.Note)
                    {
                        viewModel.HvmRecord.Note = note;
                        viewModel.HvmRecord.IsModified = true;
                    }
                } finally
                {
                    viewModel.DataViewSpreadSheet.ReleaseLock();
                }
            }

        }
        /// <summary>
        /// Every change queues the header read at Normal priority, so it runs after the current
        /// edit event has finished.
        /// </summary>
        private void slmDataViewSpreadSheet_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(GetGeneralInfoFromSpreadsheet));
        }

        /// <summary>
        /// Strips the sheet prefix from the selection, so "Sheet1!B5" becomes "B5". With no "!",
        /// IndexOf gives -1 and the whole string is kept. Only changes in editable rows trigger the
        /// header read.
        /// </summary>
        private void hvmDataViewSpreadSheet_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            if(sender is WorkbookView spreadsheet)
            {
                var range = (spreadsheet.RangeSelection).ToString();
                var address = range.Substring(range.IndexOf("!")+1);
                if (Utility.IsSpreadSheetRowEditable(address, spreadsheet.ActiveWorksheet, viewModel.HvmRecord))
                    Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(GetGeneralInfoFromSpreadsheet));
            }
        }

        /// <summary>
        /// Raised by the chart page through the bridge. The message is captured before queuing and
        /// applied to the view model on the UI thread.
        /// </summary>
        public void EditBandChanged_Received(object sender, EditBandEventArgs e)
        {
            var msg = e.EditBandMsg;
            Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                viewModel.UpdateEditBand(msg);
            }));
        }

    }
}
