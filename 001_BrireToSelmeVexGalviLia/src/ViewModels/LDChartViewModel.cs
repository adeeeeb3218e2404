/*
 * Holds the chart state for one HvmRecord: the time-history rows, the navigator overview series,
 * edit bands, and bindable tooltip and visibility properties. datalist is the view model's own
 * list of rows, while modifieddatalist is the caller's list itself and is rebuilt in place when
 * exclude bands change. ApplyEditBand and RemoveEditBand locate a band's rows by binary search on
 * timestamps in both datalist and the record's sample data. They then either count rows as
 * excluded or shift metric values by the band offset, and raise ExcludeRows or ModifyRows with the
 * sample-data rows. ApplyEditBandsToHVMRecord copies the bands into the record.
 */
#region using directives

using BrireTo.SelmeVex.GalviLia.Models;
using BrireTo.SelmeVex.GalviLia.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Syncfusion.UI.Xaml.Charts;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using BrireTo.SelmeVex.LDCommon.Utilities;
#endregion;
#nullable enable

namespace BrireTo.SelmeVex.GalviLia.ViewModels
{
    public class LDChartViewModel : INotifyPropertyChanged
    {
        public List<TimeHistPointModel> datalist { get; private set; }
        /// <summary>
        /// This is the same list object the caller passed in, so the exclude edits below rewrite
        /// the caller's list.
        /// </summary>
        public List<TimeHistPointModel> modifieddatalist { get; private set; }
        /// <summary>
        /// This is a per-metric mask for the offset edits: even indexes are always true, odd ones
        /// only when the record stores peaks as eStoke. It has 8 entries, covering metric indexes 0
        /// to 7.
        /// </summary>
        public List<bool> plotAvailable;
        public List<EditBand> EditBandsList;
        public bool EditBandsAllowed { get; set; }
        public bool editingExistingBand = false;
        public List<IList<TimeHistDataPoint>>? plotList { get; set; }
        public List<string> SeriesName { get; set; }
        public List<ObservableCollection<TimeHistDataPoint>> NavigatorPlot { get; set; }
        public List<TimeHistPointModel> chartDataSeries;
        /// <summary>
        /// Set in the constructor and required by navigator loading and the edit-band methods.
        /// </summary>
        public HvmRecord HvmRecord = null;

        public string XAxisUnits { get; set; }
        public string YAxisUnits { get; set; }

        public int selectedStripline { get; set; }
        /// <summary>
        /// This is a sentinel for selectedStripline meaning no strip line is selected.
        /// </summary>
        public int NOT_A_STRIPLINE { get => 999; }

        List<bool> plotVisibility = new List<bool>();
        private TimeSpan fullRange = TimeSpan.MinValue;

        public double? GraphMax { get; set; }

        public LDChartViewModel(HvmRecord record, List<TimeHistPointModel> dataStructure, List<string> seriesName)
        {
            datalist = new List<TimeHistPointModel>(dataStructure);
            modifieddatalist = dataStructure;
            SeriesName = seriesName;
            selectedStripline = NOT_A_STRIPLINE;
            NavigatorVisible = true;
            LegendVisible = true;

            if (datalist.Count > 0)
            {
                plotAvailable = new List<bool>(datalist[0].Metrics.Count());
                plotAvailable.Add(true);   //hold the place for the max metric
                plotAvailable.Add(false);
                plotAvailable.Add(true);   //hold the place for the max metric
                plotAvailable.Add(false);
                plotAvailable.Add(true);   //hold the place for the max metric
                plotAvailable.Add(false);
                plotAvailable.Add(true);   //hold the place for the max metric
                plotAvailable.Add(false);

                // Only when the record's StorePeak is eStoke do the odd-indexed metrics receive
                // band offsets.
                if (record.StorePeak == StorePeakEn.eStoke)
                {
                    plotAvailable[1] = true;
                    plotAvailable[3] = true;
                    plotAvailable[5] = true;
                    plotAvailable[7] = true;
                }

                int metricCount = datalist[0].Metrics.Count();
                // One empty series is created per metric. When datalist is empty these stay unset,
                // and the navigator is loaded with no points.
                plotList = new List<IList<TimeHistDataPoint>>();
                NavigatorPlot = new List<ObservableCollection<TimeHistDataPoint>>();
                for (int i = 0; i < metricCount; i++)
                {
                    List<TimeHistDataPoint> dataPoints = new List<TimeHistDataPoint>();
                    plotList.Add(dataPoints);
                }
            }

            HvmRecord = record;
            LoadNavigatorPlot();

            
            // GraphMax becomes a fixed Y limit only for Data devices with a positive OverUnder.
            // Otherwise it is null.
            if (record.OverUnder > 0 && record.DeviceType == HvmType.Data)
            {
                GraphMax = record.OverloadThreshold;
            }
            else
            {
                GraphMax = null;
            }

            EditBandsList = new List<EditBand>();

        }

        /// <summary>
        /// Rebuilds the navigator series for a new chart width: metric 0 thinned to newSize points.
        /// The collection the navigator is bound to is refilled in place.
        /// </summary>
        public void ReloadNavigatorPlot(int newSize)
        {
            // Sizes below 3 and empty data are ignored. If datalist has no more rows than newSize,
            // the navigator gets every row.
            if (NavigatorPlot == null || NavigatorPlot.Count == 0 || datalist.Count == 0 || newSize < 3)
                return;

            IList<TimeHistDataPoint> points = DataReducer.ZipAndDownsampleData(datalist, newSize, 0, 0, datalist.Count, HvmRecord.OverloadThreshold);
            NavigatorPlot[0].Clear();
            foreach (TimeHistDataPoint point in points)
                NavigatorPlot[0].Add(point);
        }

        /// <summary>
        /// This replaces the navigator list with one series: metric 0 reduced to 800 points, or all
        /// rows if there are fewer.
        /// </summary>
        private void LoadNavigatorPlot()
        {
            ObservableCollection<TimeHistDataPoint> navPlot_Max = null;

            NavigatorPlot = new List<ObservableCollection<TimeHistDataPoint>>();

            //Navigator Data
            navPlot_Max = new ObservableCollection<TimeHistDataPoint>(DataReducer.ZipAndDownsampleData(datalist, 800, 0, 0, datalist.Count, HvmRecord.OverloadThreshold));//max
            //Add collections to list of series
            NavigatorPlot.Add(navPlot_Max);
        }

        /// <summary>
        /// This is a linear scan at one-second resolution for the row whose second-rounded time t
        /// satisfies row ≤ t &lt; next row. A value at or past the last row returns the last index,
        /// and no match returns 0. Example: rows at :00, :01, :02 and val :01.700 return 1.
        /// datalist must not be empty.
        /// </summary>
        public int FindIndexOfValue(DateTime val, int startLooking = 0)
        {
            int foundIndex = 0;
            int length = datalist.Count() - 1;
            val = RoundToSeconds(val);
            for (int i = startLooking; i < length; i++)
            {
                if (val >= RoundToSeconds(datalist[i].TimeStamp) && val < RoundToSeconds(datalist[i + 1].TimeStamp))
                {
                    foundIndex = i;
                    break;
                }
            }
            if (val >= RoundToSeconds(datalist[length].TimeStamp))
            {
                foundIndex = length;
            }

            return foundIndex;
        }

        private DateTime RoundToSeconds(DateTime value)
        {
            // Only the millisecond component is dropped; ticks below a millisecond remain.
            return value.AddMilliseconds(-value.Millisecond);
        }

        /// <summary>
        /// Holds, per datalist row, how many exclude bands cover it. A row is shown only at zero,
        /// so overlapping bands stack and unwind correctly.
        /// </summary>
        private int[] included;

        public delegate bool EditBandModifier(int index, int metric, List<EditBand> excluded, ref double value);

        public event ExcludeAction ExcludeRows = null;
        public event ModifyAction ModifyRows = null;

        /// <summary>
        /// The row range is found separately in datalist and in the record's sample data, because
        /// their indexes differ. The events receive the sample-data rows, with true meaning apply.
        /// </summary>
        public void ApplyEditBand(EditBand eb)
        {
            if (included == null)
                included = new int[datalist.Count];

            int startRow = 0;
            int endRow = 0;
            int start = 0;
            int end = 0;

            FindStartAndEndIndexes(eb, datalist, 0, out start, out end);
            FindStartAndEndIndexes(eb, HvmRecord.HVMSampleData, 0, out startRow, out endRow);

            if (eb.BandType == EditBandType.eExcludeData)
            {
                // modifieddatalist is rebuilt from scratch in datalist order from every row whose
                // count is zero.
                modifieddatalist.Clear();
                for (int i = start; i < end; i++)
                {
                    included[i]++;
                }

                for (int i = 0; i < included.Length; i++)
                {
                    if (included[i] == 0)
                        modifieddatalist.Add(datalist[i]);
                }

                ExcludeRows?.Invoke(startRow, endRow, true);
            }
            else
            {
                ModifyRows?.Invoke(startRow, endRow, 
                    true, (float)eb.StripLine.Offset, DeviceType.Hvm, false, false);
                // The offset loop includes the end row, unlike the exclude loop above. Only
                // metrics marked in plotAvailable are shifted.
                for (int i = start; i <= end; i++)
                {
                    for (int j = 0; j < datalist[i].Metrics.Length; j++)
                    {
                        if(plotAvailable[j])
                            datalist[i].Metrics[j] += eb.StripLine.Offset;
                    }
                }
            }
        }

        /// <summary>
        /// This undoes ApplyEditBand. It must get a band with the same Start, Width and Offset, or
        /// the counts and values will not return to their earlier state.
        /// </summary>
        public void RemoveEditBand(EditBand eb)
        {
            if (included == null)
                included = new int[datalist.Count];

            int start = 0;
            int end = 0;
            int startRow = 0;
            int endRow = 0;

            FindStartAndEndIndexes(eb, datalist, 0, out start, out end);
            FindStartAndEndIndexes(eb, HvmRecord.HVMSampleData, 0, out startRow, out endRow);

            if (eb.BandType == EditBandType.eExcludeData)
            {
                modifieddatalist.Clear();
                for (int i = start; i < end; i++)
                {
                    included[i]--;
                }

                for (int i = 0; i < included.Length; i++)
                {
                    if (included[i] == 0)
                        modifieddatalist.Add(datalist[i]);
                }

                ExcludeRows?.Invoke(startRow, endRow, false);
            }
            else
            {
                ModifyRows?.Invoke(startRow, endRow, false,
                    (float)eb.StripLine.Offset, DeviceType.Hvm, false, false);
                for (int i = start; i <= end; i++)
                {
                    for (int j = 0; j < datalist[i].Metrics.Length; j++)
                    {
                        if(plotAvailable[j])
                            datalist[i].Metrics[j] -= eb.StripLine.Offset;
                    }
                }
            }
        }

        /// <summary>
        /// Each band is converted to EditBandData. An empty list is still passed to the record.
        /// </summary>
        public void ApplyEditBandsToHVMRecord()
        {
            List<EditBandData> ebds = new List<EditBandData>();

            if (0 < EditBandsList.Count)
            {
                foreach (var eb in EditBandsList)
                {
                    ebds.Add(new EditBandData()
                    {
                        EditBadType = (int)eb.BandType,
                        Tooltip = (string)eb.ToolTip.Content,
                        Width = eb.StripLine.Width,
                        Start = eb.StripLine.Start,
                        Offset = eb.StripLine.Offset
                    }
                    );
                }
            }

            HvmRecord.CommitEditBandsToRecord(ebds);
        }

        /// <summary>
        /// Timestamps must be ascending. Start and end are the band's OA-date edges. Each binary
        /// search stops on an exact match, or when the window can no longer shrink. Example with
        /// rows t0 to t9 and a target between t3 and t4: index 5 becomes 2, then 3, then 4, then
        /// back to 3, where index equals top. The search stops at the last row before the target.
        /// </summary>
        private void FindStartAndEndIndexes(EditBand editBand, IList<TimeHistPointModel> data, int metric, out int startIndex, out int endIndex)
        {
            DateTime start = ChartExtensionUtils.FromOADate(editBand.StripLine.Start);
            DateTime end = ChartExtensionUtils.FromOADate(editBand.StripLine.Start + editBand.StripLine.Width);

            int bottom = data.Count;
            int top = 0;

            // Try to find a point in the middle of our range to start.
            startIndex = ((bottom - top) / 2) + top;

            while ((bottom - top > 0) && (startIndex > top))
            {
                if (FindPoint(data[startIndex].TimeStamp, start, ref startIndex, ref bottom, ref top))
                    break;
            }

            // See if there are any equal points toward the bottom
            top = startIndex;
            bottom = data.Count;
            endIndex = ((bottom - top) / 2) + top;

            while ((bottom - top > 0) && (endIndex > top))
            {
                if (FindPoint(data[endIndex].TimeStamp, end, ref endIndex, ref bottom, ref top))
                    break;
            }
        }

        /// <summary>
        /// This is the same search over the record's sample data. Its row indexes are reported to
        /// ExcludeRows and ModifyRows.
        /// </summary>
        private void FindStartAndEndIndexes(EditBand editBand, IList<H1IntervalData> data, int metric, out int startIndex, out int endIndex)
        {
            DateTime start = ChartExtensionUtils.FromOADate(editBand.StripLine.Start);
            DateTime end = ChartExtensionUtils.FromOADate(editBand.StripLine.Start + editBand.StripLine.Width);

            int bottom = data.Count;
            int top = 0;

            // Try to find a point in the middle of our range to start.
            startIndex = ((bottom - top) / 2) + top;

            while ((bottom - top > 0) && (startIndex > top))
            {
                if (FindPoint(data[startIndex].TimeStamp, start, ref startIndex, ref bottom, ref top))
                    break;
            }

            // See if there are any equal points toward the bottom
            top = startIndex;
            bottom = data.Count;
            endIndex = ((bottom - top) / 2) + top;

            while ((bottom - top > 0) && (endIndex > top))
            {
                if (FindPoint(data[endIndex].TimeStamp, end, ref endIndex, ref bottom, ref top))
                    break;
            }
        }

        /// <summary>
        /// Moves bottom down when the row is later than the target and top up when it is earlier,
        /// then recomputes the midpoint. On an exact match it returns true and leaves index on that
        /// row.
        /// </summary>
        private static bool FindPoint(DateTime TimeStamp, DateTime target, ref int index, ref int bottom, ref int top)
        {
            int result = DateTime.Compare(TimeStamp, target);
            if (result > 0)
            {
                bottom = index;
            }
            else if (result < 0)
            {
                top = index;
            }
            else
            {
                // found it
                return true;
            }

            // try the next one
            index = ((bottom - top) / 2) + top;

            return false;
        }

        /// <summary>
        /// Clamps value into lowVal to highVal. Example: 12 with 0 and 10 gives 10. When lowVal
        /// exceeds highVal the result is lowVal.
        /// </summary>
        private double ValidateValue(double value, double lowVal, double highVal)
        {
            value = value > highVal ? highVal : value;
            value = value < lowVal ? lowVal : value;

            return value;
        }

        public ChartStripLine InsertThresholdBand(string header, double min, double max, Brush? color = null)
        {
            ChartStripLine band = new ChartStripLine();
            if (color == null)
                band.Background = new SolidColorBrush(Colors.LightSalmon);
            else
                band.Background = color;
            // The opacity is set on the brush itself, so a brush passed in by the caller is
            // modified.
            band.Background.Opacity = 0.2;
            band.Start = min;
            // Width is in axis units because IsPixelWidth is false.
            band.Width = max - min;
            band.IsPixelWidth = false;
            // Only the Text of the FormattedText is kept, so the label receives the header string.
            band.Label = (new FormattedText(header, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Arial"), 14, Brushes.Plum, DpiUtilities.PixelsPerDip)).Text;
            band.LabelHorizontalAlignment = HorizontalAlignment.Left;

            return band;
        }

        #region ToolTip
        string _rawMousePoint;
        public string RawMousePoint
        {
            get { return _rawMousePoint; }
            set
            {
                _rawMousePoint = value;
                // The name passed must match the property name exactly, or bindings on it will not
                // refresh. The same holds for each setter below.
                OnPropertyChanged("RawMousePoint");
            }
        }
        string _annotationLocation;
        public string AnnotationLocation
        {
            get { return _annotationLocation; }
            set
            {
                _annotationLocation = value;
                OnPropertyChanged("AnnotationLocation");
            }
        }

        string _dateTimeMousePoint;
        public string DateTimeMousePoint
        {
            get { return _dateTimeMousePoint; }
            set
            {
                _dateTimeMousePoint = value;
                OnPropertyChanged("DateTimeMousePoint");
            }
        }
        #endregion

        #region Visibility

        private bool _navigatorVisible = false;
        public bool NavigatorVisible
        {
            get { return _navigatorVisible; }
            set
            {
                _navigatorVisible = value;
                OnPropertyChanged("NavigatorVisible");
            }
        }

        private bool _legendVisible = false;
        public bool LegendVisible
        {
            get { return _legendVisible; }
            set
            {
                _legendVisible = value;
                OnPropertyChanged("LegendVisible");
            }
        }
        #endregion

        #region Property Changed Methods/Event
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Handlers are called on the thread that sets the property.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion//Property Changed


        private ImageBrush cLDChartBackground;
        public ImageBrush LdChartBackground
        {
            get { return cLDChartBackground; }
            set
            {
                cLDChartBackground = value;
                OnPropertyChanged("LdChartBackground");
            }
        }
    }
}
