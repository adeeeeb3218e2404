/*
 * Plots a time-history record from the view model on a Syncfusion chart, with a date-time range
 * navigator below it that picks the visible time window. The constructor derives axis bounds from
 * the record's timestamps and sample values, then schedules annotation drawing after a delay.
 * LoadSeriesIntoChart downsamples each available metric into a line series for the main chart, and
 * on the first load only for the navigator; plotVisibility carries each series' visibility across
 * reloads. Navigator drags and zoom commands turn the navigator's zoom state into a time window,
 * map it to data indices and reload the series. A one-shot timer redraws notes and the limit line
 * after each change, and a dispatcher timer debounces resizing.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrireTo.SelmeVex.GalviLia.Behaviors;
using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using BrireTo.SelmeVex.GalviLia.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using Syncfusion.UI.Xaml.Charts;

namespace BrireTo.SelmeVex.GalviLia.Views
{
    /// <summary>
    /// Interaction logic for LDChartView.xaml
    /// </summary>
    public partial class LDChartView : UserControl
    {
        /// <summary>
        /// Win32 call that moves the mouse pointer to the given screen coordinates.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern Boolean SetCursorPos(Int32 x, Int32 y);

        /// <summary>
        /// Set to the view model's datalist on every load, including loads of an empty list.
        /// </summary>
        public List<TimeHistPointModel> chartDataSeries;
       
        public LDChartViewModel viewModel;
        public bool zoomInProgress;
        /// <summary>
        /// Returns the live list, not a copy. LoadSeriesIntoChart rebuilds it and the legend
        /// checkbox handlers update it by series index.
        /// </summary>
        public List<bool> PlotVisibility
        {
            get { return this.plotVisibility; }
        }

        /// <summary>
        /// Both bounds are OLE Automation dates of the first and last record timestamps. They stay
        /// 0 when the record has no timestamps.
        /// </summary>
        public double xAxisMin { get; private set; }
        public double xAxisMax { get; private set; }
        List<bool> plotVisibility = new List<bool>();
        /// <summary>
        /// Lets only the first load build navigator series, so the navigator keeps showing the full
        /// record while the main chart shows a window.
        /// </summary>
        private bool firstTimeThrough = true;
        /// <summary>
        /// Resize debounce: each size change restarts this one-second countdown, so the tick runs
        /// only after resizing has paused for a second.
        /// </summary>
        private DispatcherTimer _resizeTimer = new DispatcherTimer() { Interval = new TimeSpan(0, 0, 0, 0, 1000), IsEnabled = false };
        /// <summary>
        /// Width passed to the downsampler. It stays 808 until Chart_OnLoaded or a resize tick sets
        /// it from the chart's actual width.
        /// </summary>
        private int ChartWidth = 808;
        TimeSpan fullRange = TimeSpan.MinValue;

        private string fileName = string.Empty;

        /// <summary>
        /// The value 10000 matters only when the record has no timestamps. Otherwise the
        /// constructor resets it to 0 before scanning.
        /// </summary>
        private double yAxisMin = 10000.0;
        private double yAxisMax;

        public LDChartView(LDChartViewModel _viewModel, string _fileName)
        {
            xAxisMin = 0;
            xAxisMax = 0;
            viewModel = _viewModel;
            this.DataContext = viewModel;
            fileName = _fileName;

            _resizeTimer.Tick += _resizeTimer_Tick;

            this.InitializeComponent();

            Interaction.GetBehaviors(this.ChartParent.Parent).Add(new MouseEventsBehavior());

            // Bounds are computed only for a non-empty record. With no timestamps, no delayed
            // annotation draw is scheduled here either.
            if (viewModel.HvmRecord.TimeStamp.Count > 0)
            {
                xAxisMin = viewModel.HvmRecord.TimeStamp[0].ToOADate();
                xAxisMax = viewModel.HvmRecord.TimeStamp[viewModel.HvmRecord.TimeStamp.Count - 1].ToOADate();

                // Both scans start at 0, so yAxisMax is never below 0 and yAxisMin only drops
                // below 0 for a negative RMS value. For example, peaks of 0.2, 0.5 and 0.1 give
                // yAxisMax 0.5.
                this.yAxisMin = 0.0;
                this.yAxisMax = 0;


                // Takes the maximum over the X, Y and Z peak values and the minimum over the X, Y
                // and Z RMS values of every sample.
                for (int i = 0; i < viewModel.HvmRecord.HVMSampleData.Count; i++)
                {
                    this.yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakX > this.yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakX : this.yAxisMax;
                    this.yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakY > this.yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakY : this.yAxisMax;
                    this.yAxisMax = viewModel.HvmRecord.HVMSampleData[i].PeakZ > this.yAxisMax ? viewModel.HvmRecord.HVMSampleData[i].PeakZ : this.yAxisMax;

                    this.yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsX < this.yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsX : this.yAxisMin;
                    this.yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsY < this.yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsY : this.yAxisMin;
                    this.yAxisMin = viewModel.HvmRecord.HVMSampleData[i].RmsZ < this.yAxisMin ? viewModel.HvmRecord.HVMSampleData[i].RmsZ : this.yAxisMin;
                }

                // The delay gives the chart time to lay out before notes and the limit line are
                // placed on it.
                DelayedDrawAnnotations(1500);

                // When every peak is below 0.00001, for example all zero, the axis is forced to
                // run from -0.000001 to 0.00001 so a flat trace still has a non-zero range.
                if (this.yAxisMax < Y_AXIS_MIN_RANGE_VALUE)
                {
                    this.yAxis.Maximum = Y_AXIS_MIN_RANGE_VALUE;
                    this.yAxis.Minimum = -0.1 * Y_AXIS_MIN_RANGE_VALUE;
                }
            }
        }

       
        /// <summary>
        /// This method executes when the chart is loaded
        /// </summary>
        /// <param name="sender">Chart</param>
        /// <param name="e">EventArgs</param>
        private void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            //Enable Chart Legend On Loaded
            this.ShowLegendCheckBox.IsChecked = true;

            //Set Focus to chart in order to get Keypress input
            this.chart.Focus();
            // The KeyDown and PreviewKeyDown handlers below only receive arrow keys while the
            // chart holds keyboard focus.
            Keyboard.Focus(this.chart);


            // Looks up the navigator's scroll bar by the part name "Part_Scroll" and hides it. If
            // no such child is found, the navigator is left unchanged.
            ResizableScrollBar scrollBar = VisualTreeFindChild.FindChild<ResizableScrollBar>(RangeNavigator, "Part_Scroll");

            if (scrollBar != null)
            {
                scrollBar.Visibility = Visibility.Hidden;
            }

            // The downsampling width is the chart's width less 90 pixels; for example, an actual
            // width of 898 gives 808.
            ChartWidth = (int)this.chart.ActualWidth - 90;
        }
        public void UpdateAnnotations()
        {
                LDAnnotation.DrawAnnotation(this.viewModel.HvmRecord, this.chart, "unknown");
        }
        /// <summary>
        /// Method to draw a limit line into the chart
        /// </summary>
        private void DrawLimitLine()
        {
            // Nothing is drawn unless the record asks for a limit line. When one is drawn, it
            // spans the first to last timestamp in OLE Automation dates, so TimeStamp must not be
            // empty.
            if (this.viewModel.HvmRecord.DisplayLimitLine)
            {
                HorizontalLineAnnotation limitLine = new HorizontalLineAnnotation();

                limitLine.CoordinateUnit = CoordinateUnit.Axis;
                limitLine.CanResize = false;
                limitLine.CanDrag = false;
                limitLine.ToolTipContent = string.Format(@"Limit Line: {0} {1}", this.viewModel.HvmRecord.LimitLineValue, this.viewModel.HvmRecord.SelectedUnitsString);
                limitLine.ToolTipPlacement = ToolTipLabelPlacement.OnTop;
                limitLine.ShowToolTip = true;

                limitLine.X1 = (viewModel.HvmRecord.TimeStamp[0].ToOADate());
                limitLine.X2 = viewModel.HvmRecord.TimeStamp[viewModel.HvmRecord.TimeStamp.Count - 1].ToOADate();

                limitLine.Y1 = viewModel.HvmRecord.LimitLineValue;
                limitLine.Y2 = viewModel.HvmRecord.LimitLineValue;

                this.chart.Annotations.Add(limitLine);
            }
        }

        /// <summary>
        /// This method executes when the chart is resized
        /// </summary>
        /// <param name="sender">Chart</param>
        /// <param name="e">EventArgs</param>
        private void chart_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The text block keeps its previous text when the overall note is empty.
            if (!String.IsNullOrEmpty(this.viewModel.HvmRecord.OverallNote.noteText))
            {
                this.OverallAnnotationTextBlock.Text = this.viewModel.HvmRecord.OverallNote.noteText;
            }

            LDAnnotation.DrawAnnotation(this.viewModel.HvmRecord, this.chart, "unknown");
            this.DrawLimitLine();
        }

        /// <summary>
        /// Uses a System.Threading.Timer with period Infinite, so the callback fires once after the
        /// given delay.
        /// </summary>
        public void DelayedDrawAnnotations(int milliseconds)
        {
            TimerCallback timerCallback = (obj) =>
            {
                // The timer callback runs on a thread-pool thread. Invoke marshals the work to the
                // UI dispatcher, because the chart and text block can only be touched there.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!String.IsNullOrEmpty(this.viewModel.HvmRecord.OverallNote.noteText))
                    {
                        this.OverallAnnotationTextBlock.Text = this.viewModel.HvmRecord.OverallNote.noteText;
                    }
                    LDAnnotation.DrawAnnotation(this.viewModel.HvmRecord, this.chart, "unknown");
                    this.DrawLimitLine();
                });
            };
            // Keeping the timer in a field keeps it reachable until it fires. Because the field is
            // static, every instance of this view shares it and each call overwrites it.
            delayedMethodTimer = new Timer(timerCallback, null, milliseconds, Timeout.Infinite);
        }

        static Timer delayedMethodTimer;

        /// <summary>
        /// Writes the chart as a PNG next to the data file, named after it with "_TH_Plot.png"; for
        /// example, C:\data\run1.csv gives C:\data\run1_TH_Plot.png. FileMode.Create overwrites an
        /// existing image. Nothing is written when the chart has no series.
        /// </summary>
        public void SaveThChartImage()
        {
            if (this.chart.Series.Count > 0)
            {
                string directory = Path.GetDirectoryName(this.fileName);
                string imageName = Path.GetFileNameWithoutExtension(this.fileName) + "_TH_Plot.png";

                string fullPath = directory + "\\" + imageName;

                using (var SourceStream = File.Open(fullPath, FileMode.Create))
                {
                    // The file is opened on the calling thread, but rendering is invoked on the
                    // dispatcher, so this method can be called from a background thread.
                    Application.Current.Dispatcher.Invoke(()=>this.chart.Save(SourceStream, new PngBitmapEncoder()));                    
                }
            }
        }

        public void LoadSeriesIntoChart(DateTime beginXVal, DateTime endXVal)
        {
            // The end search starts at the begin index, because the end of a window cannot lie
            // before its start.
            int beg = FindIndexOfValue(beginXVal);
            int end = FindIndexOfValue(endXVal, beg);

            // For example, a found end index of 41 becomes 42, so the loader receives an exclusive
            // end one past the sample that holds endXVal.
            end++; // (This is done because of the way that we draw text annotations 

            LoadSeriesIntoChart(this.viewModel, beg, end);
        }

       
        /// <summary>
        /// Linear scan that returns the index i where timestamp[i] &lt;= val &lt; timestamp[i+1],
        /// after truncating both sides to whole seconds. A value at or after the last timestamp
        /// returns the last index; a value before the first returns 0. For example, with samples at
        /// 10:00:00, 10:00:01 and 10:00:02, a value of 10:00:01.700 becomes 10:00:01 and returns 1.
        /// </summary>
        int FindIndexOfValue(DateTime val, int startLooking = 0)
        {
            int rslt = 0;
            int maxIndex = this.viewModel.datalist.Count() - 1;

            val = RoundToSeconds(val);

            if (viewModel != null)
            {
                for (int i = startLooking; i < maxIndex; i++)
                {
                    if (val >= RoundToSeconds(viewModel.datalist[i].TimeStamp) && val < RoundToSeconds(viewModel.datalist[i + 1].TimeStamp))
                    {
                        rslt = i;
                        break;
                    }
                }

                // This check runs even after the loop has found a match, so the last index wins
                // whenever val reaches the final timestamp.
                if (val >= RoundToSeconds(viewModel.datalist[maxIndex].TimeStamp))
                {
                    rslt = maxIndex;
                }
            }

            return rslt;
        }

        /// <summary>
        /// Truncates rather than rounds, and keeps ticks below one millisecond; for example,
        /// 12:00:05.999 becomes 12:00:05.
        /// </summary>
        DateTime RoundToSeconds(DateTime value)
        {
            return value.AddMilliseconds(-1 * value.Millisecond);
        }
        private const double Y_AXIS_MIN_RANGE_VALUE = 0.00001;
        /// <summary>
        /// xEnd is exclusive, and 0 means the whole list. Each call rebuilds the main chart's
        /// series from the index range [xBeg, xEnd).
        /// </summary>
        public void LoadSeriesIntoChart(LDChartViewModel vModel, int xBeg = 0, int xEnd = 0)
        {
            if (vModel != null)
            {
                // Visibility is captured before the series are cleared, so legend toggles survive
                // the reload. Its count equals the number of previously shown series.
                this.plotVisibility.Clear();

                foreach (var plot in this.chart.Series)
                {
                    bool plotV = plot.IsSeriesVisible;
                    this.plotVisibility.Add(plotV);
                }

                this.chart.Series.Clear();
                
                if (this.firstTimeThrough)
                {
                    this.NavigatorChart.Series.Clear();
                }

                this.chartDataSeries = vModel.datalist;

                // For an empty list, the chart is left with no series and firstTimeThrough stays
                // true, so the navigator is built on the next non-empty load.
                if (vModel.datalist.Count() == 0)
                {
                    return;
                }

                // The number of metrics is taken from the first data point, so every point is
                // expected to carry the same number of metrics.
                int NumberOfPlots = vModel.datalist[0].Metrics.Count();

                if (xEnd == 0) xEnd = vModel.datalist.Count();

                for (int i = 0; i < NumberOfPlots; i++)
                {
                    // Availability is read from the control's own viewModel while the data comes
                    // from vModel; every call in this class passes that same view model.
                    if (viewModel.plotAvailable[i])
                    {
                        // Replaces plotList[i] with a fresh downsample of the requested range,
                        // sized by ChartWidth and using the record's overload threshold.
                        vModel.plotList[i] = DataReducer.ZipAndDownsampleData(vModel.datalist, this.ChartWidth, i, xBeg, xEnd, vModel.HvmRecord.OverloadThreshold);

                        FastLineSeries plot = new FastLineSeries
                        {
                            DataContext = vModel,
                            ItemsSource = vModel.plotList[i],
                            XBindingPath = @"xDateTime",
                            YBindingPath = @"yVal",
                            ShowEmptyPoints = false,
                            Label = vModel.SeriesName[i],
                            TrackBallLabelTemplate = (DataTemplate)this.chart.TryFindResource(@"LegendItemTemplate"),
                            EnableAnimation = true,
                        };
                        this.chart.Series.Add(plot);
                        

                        if (this.firstTimeThrough)
                        {
                            if (i > 0)
                            {
                                // The ObservableCollection constructor copies the items, so this
                                // entry does not follow later downsamples of plotList[i].
                                vModel.NavigatorPlot.Add(new ObservableCollection<TimeHistDataPoint>(vModel.plotList[i]));
                            }

                            // The navigator series uses the first-load downsample, which covers
                            // the full record because the first load comes from a zoom reset or
                            // the navigator's initial window.
                            plot = new FastLineSeries
                            {
                                DataContext = vModel,
                                ItemsSource = vModel.plotList[i],
                                XBindingPath = @"xDateTime",
                                YBindingPath = @"yVal",
                                Label = vModel.SeriesName[i],
                                TrackBallLabelTemplate = (DataTemplate)this.chart.TryFindResource(@"LegendItemTemplate"),
                                EnableAnimation = true,
                            };                            
                            this.NavigatorChart.Series.Add(plot);
                        }
                    }
                }

                this.firstTimeThrough = false;

                this.RangeNavigator.ItemsSource = viewModel.NavigatorPlot[0];
                this.RangeNavigator.XBindingPath = @"xDateTime";

                // Both charts add series for the same available metrics in the same order, so
                // index i refers to the same metric in each. When the counts differ, the saved
                // flags cannot be matched and are discarded.
                if (plotVisibility.Count == this.chart.Series.Count)
                {
                    for (int i = 0; i < this.chart.Series.Count; i++)
                    {
                        this.chart.Series[i].IsSeriesVisible = plotVisibility[i];
                        this.NavigatorChart.Series[i].IsSeriesVisible = plotVisibility[i];
                    }
                }
                else
                {
                    // The first load holds a flag per new series too, as the HVM report reads them.
                    this.plotVisibility.Clear();
                    this.plotVisibility.AddRange(this.chart.Series.Select(s => s.IsSeriesVisible));
                }

            }
        }

        /// <summary>
        /// This method adds an invisible strip line to the chart; it is used to update the attributes of the strip line after it has been positioned on the chart
        /// </summary>
        /// <param name="index"></param>
        public void AddBandToChart(int index)
        {
            // Index must be valid in EditBandsList. The band's strip line is added to the time
            // axis without removing the existing ones.
            this.chart.PrimaryAxis.StripLines.Add(viewModel.EditBandsList[index].StripLine);
        }

        /// <summary>
        /// Deletes the specified band 
        /// </summary>
        /// <param name="index">band index</param>
        public void DeleteBand(int index)
        {
            // Out-of-range indexes, including negative ones, are ignored.
            if (index >= 0 && index < this.viewModel.EditBandsList.Count)
            {
                this.viewModel.EditBandsList.RemoveAt(index);
                UpdateBandsOnChart();
            }
        }

        /// <summary>
        /// Re-Draws the bands on the chart
        /// </summary>
        public void UpdateBandsOnChart()
        {
            // Clears every strip line and re-adds one per remaining band, so the axis matches the
            // list after a removal.
            this.chart.PrimaryAxis.StripLines.Clear();

            foreach (EditBand band in this.viewModel.EditBandsList)
            {
                this.chart.PrimaryAxis.StripLines.Add(band.StripLine);
            }
        }

        private void ClearVerticalBands()
        {
            this.chart.PrimaryAxis.StripLines.Clear();
        }

        private void ClearHorizontalBands()
        {
            this.chart.SecondaryAxis.StripLines.Clear();
        }
        private void ContextMenuItem_ZoomFull(object sender, RoutedEventArgs e)
        {
            this.ZoomToFullExtent();

            DelayedDrawAnnotations(1000);
        }

        private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
        {
            this.ZoomToFullExtent();

            DelayedDrawAnnotations(1000);
        }

        /// <summary>
        /// Resets both the main axis and the navigator to the unzoomed state, then reloads the
        /// whole data list, since an end of 0 means the full range.
        /// </summary>
        private void ZoomToFullExtent()
        {
            this.chart.PrimaryAxis.ZoomPosition = 0.0;
            this.chart.PrimaryAxis.ZoomFactor = 1.0;

            this.RangeNavigator.ZoomFactor = 1.0;
            this.RangeNavigator.ZoomPosition = 0.0;

            this.RangeNavigator.ZoomPosition = 0.0;
            this.RangeNavigator.ZoomFactor = 1.0;

            this.LoadSeriesIntoChart(this.viewModel, 0, 0);
        }
        private void xAxis_Loaded(object sender, RoutedEventArgs e)
        {

            // Loads data for the navigator's initial window once the time axis exists.
            UpdateChart();
        }

     
        /// <summary>
        /// Maps the navigator's zoom state to a time window. ZoomPosition interpolates the begin
        /// time between the first and last navigator points, and ZoomFactor scales the full span.
        /// For example, with 10:00:00 to 10:10:00, position 0.5 and factor 0.1, the window is
        /// 10:05:00 to 10:06:00.
        /// </summary>
        public void UpdateChart()
        {
            if (this.viewModel.NavigatorPlot.Count > 0 && this.viewModel.NavigatorPlot[0].Count > 0)
            {
                DateTime beginTime = this.viewModel.NavigatorPlot[0][0].xDateTime;
                DateTime endTime = this.viewModel.NavigatorPlot[0][this.viewModel.NavigatorPlot[0].Count - 1].xDateTime;

                this.fullRange = endTime - beginTime;
                DateTime newBegTime = new DateTime((long)(this.RangeNavigator.ZoomPosition * endTime.Ticks) + (long)((1 - this.RangeNavigator.ZoomPosition) * beginTime.Ticks));

                TimeSpan delta = new TimeSpan((long)(this.fullRange.Ticks * this.RangeNavigator.ZoomFactor));
                // When only a few samples are shown, make sure that enough data is showing
                DateTime newEndTime = newBegTime.AddTicks((long)(this.fullRange.Ticks * this.RangeNavigator.ZoomFactor));
                // A window of 3 seconds or less is widened to exactly 3 seconds. For example, a
                // factor of 0.004 on 10 minutes gives 2.4 s, which becomes 3 s.
                if (TimeSpan.Compare(delta, new TimeSpan(0,0,3)) <= 0)
                {
                    newEndTime = newBegTime + new TimeSpan(0, 0, 3);                    
                }


                // The main axis is unzoomed because the reloaded data itself is now the window.
                this.chart.PrimaryAxis.ZoomFactor = 1;
                this.chart.PrimaryAxis.ZoomPosition = 0;

                // Skips reloading during a navigator drag. The mouse-up handler clears the flag
                // and calls this method, so the data reloads once when the drag ends.
                if (!this.mouseEventInProgress)
                {
                    this.LoadSeriesIntoChart(newBegTime, newEndTime);
                }
            }
        }

        private bool mouseEventInProgress = false;
        private void RangeNavigator_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Assumes the sender is an SfDateTimeRangeNavigator.
            mouseEventInProgress = true;
            (sender as SfDateTimeRangeNavigator).ShowToolTip = true;
        }

        private void RangeNavigator_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            mouseEventInProgress = false;
            this.UpdateChart();
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _resizeTimer.IsEnabled = true;
            _resizeTimer.Stop();
            _resizeTimer.Start();
        }

        private void _resizeTimer_Tick(object sender, EventArgs e)
        {
            // Disabling the timer makes the tick run once per burst of resizing.
            _resizeTimer.IsEnabled = false;

            ChartWidth = (int)this.chart.ActualWidth - 90;

            // Only the navigator plot is rebuilt at the new width here. The main chart keeps its
            // current series until its next load.
            viewModel.ReloadNavigatorPlot(ChartWidth);
        }

        /// <summary>
        /// Copies each main-chart series' visibility to the navigator and to plotVisibility. This
        /// relies on both charts and the list having the same length.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < this.chart.Series.Count; i++)
            {
                this.NavigatorChart.Series[i].IsSeriesVisible = this.chart.Series[i].IsSeriesVisible;
                this.plotVisibility[i] = this.chart.Series[i].IsSeriesVisible;
            }
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            for (var i = 0; i < this.chart.Series.Count; i++)
            {
                this.NavigatorChart.Series[i].IsSeriesVisible = this.chart.Series[i].IsSeriesVisible;
                this.plotVisibility[i] = this.chart.Series[i].IsSeriesVisible;

                // A hidden series' label is cut at its first space; for example, "Axis X" becomes
                // "Axis".
                if (!this.chart.Series[i].IsSeriesVisible)
                {
                    string[] slices = this.chart.Series[i].Label.Split(' ');
                    this.chart.Series[i].Label = slices[0];
                }
            }
        }

        /// <summary>
        /// Arrow keys are processed here only when the mouse is outside the plot area. Inside it,
        /// the preview handler gives Left and Right to the trackball instead.
        /// </summary>
        private void Chart_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                Rect seriesBound = this.chart.SeriesClipRect;
                Point CursorPosition = Mouse.GetPosition(this.chart);
                bool cursorInBounds = (CursorPosition.X > seriesBound.Left &&
                                       CursorPosition.X < seriesBound.Right &&
                                       CursorPosition.Y > seriesBound.Top &&
                                       CursorPosition.Y < seriesBound.Bottom);

                if (!cursorInBounds)
                {
                    this.ProcessKeyDown(e);
                }
            }
        }

        private void Navigator_OnKeyDown(object sender, KeyEventArgs e)
        {
            this.ProcessKeyDown(e);
        }

        /// <summary>
        /// Left and Down pan or zoom by -1, Right and Up by +1, and Up and Down are vertical moves.
        /// The full navigator span supplies the range, so NavigatorPlot[0] must hold at least one
        /// point.
        /// </summary>
        private void ProcessKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Up || e.Key == Key.Down)
            {
                DateTime startPosition = this.viewModel.NavigatorPlot[0][0].xDateTime;
                DateTime endPosition = this.viewModel.NavigatorPlot[0][this.viewModel.NavigatorPlot[0].Count - 1].xDateTime;

                bool isVertical = e.Key == Key.Up || e.Key == Key.Down;
                int direction = (e.Key == Key.Left || e.Key == Key.Down) ? -1 : 1;

                ZoomPanUtility.ZoomAndPan(this, startPosition, endPosition, direction, isVertical);

                DelayedDrawAnnotations(1000);

            }
        }

        private void DateTimeAxis_ActualRangeChanged(object sender, ActualRangeChangedEventArgs e)
        {
        }

        private void Chart_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Point p = Mouse.GetPosition(this.chart);
            Rect r = this.chart.SeriesClipRect;
            // The inequalities are strict, so a mouse exactly on the plot edge counts as outside.
            bool isMouseOver = ((r.Left < p.X) && (p.X < r.Right) && (r.Top < p.Y) && (p.Y < r.Bottom));

            if (isMouseOver)
            {
                if (e.Key == Key.Right || e.Key == Key.Left)
                {
                    TrackBallBehavior.ProcessRightLeftArrowKeys(e);
                    return;
                }
            }

            this.ProcessKeyDown(e);
        }

        /// <summary>
        /// Places a note at the view model's stored location. A null result adds nothing. Otherwise
        /// the note is stored, the record is marked modified, and the note is drawn.
        /// </summary>
        private void ContextMenuItem_AddTextNote(object sender, RoutedEventArgs e)
        {
            MeterAnnotation tmpNote = LDAnnotation.AddNoteToChart(this.chart, this.viewModel.AnnotationLocation);
            if (tmpNote != null)
            {
                this.viewModel.HvmRecord.MeterNotesList.Add(tmpNote);
                this.viewModel.HvmRecord.IsModified = true;
                LDAnnotation.InsertNoteIntoPlot(this.viewModel.HvmRecord, this.chart, tmpNote);
            }
        }

        private void MenuItem_OnClick(object sender, RoutedEventArgs e)
        {

        }

        private void RangeNavigator_ValueChanged(object sender, EventArgs e)
        {
            // Each change schedules another one-shot redraw one second later.
            DelayedDrawAnnotations(1000);
        }

        /// <summary>
        /// Pairs a timestamp with a single value.
        /// </summary>
        private struct dataPoint
        {
            public dataPoint(DateTime x, double y)
            {
                this.TimeStamp = x;
                this.yVal = y;
            }

            public DateTime TimeStamp;
            public double yVal;
        }
    }
}
