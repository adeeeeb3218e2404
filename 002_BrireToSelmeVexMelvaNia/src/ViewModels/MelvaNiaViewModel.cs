/*
 * Holds the bindable state of one heat-map chart: the source record and its sample list, the
 * selected series and axis, axis units and bounds, and the auto-scale flag. It also holds the
 * mouse and legend text, the background image brush and the grid that hosts the chart. Each
 * property setter stores the value and then raises PropertyChanged with the property's name,
 * without checking whether the value changed, so every assignment notifies listeners.
 * ObaTypeSelected is the exception: as an auto-property it raises nothing. The constructor sets
 * nothing, so references start null, dates at DateTime.MinValue and numbers at zero until callers
 * fill them in.
 */
using BrireTo.SelmeVex.LDCommon.Legacy;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrireTo.SelmeVex.MelvaNia.ViewModels
{
    public class MelvaNiaViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// This is the record whose units, notes and sample data the view reads. It must be set
        /// before the view's arrow-key handling or its add-note menu runs, as both read through it.
        /// </summary>
        private HvmRecord _hvmRecord;
        private SeriesName _seriesName;
        private LDAxis _selectedAxis;

        // Axis Properties
        private string _xAxisUnits;
        private string _yAxisUnits;
        private string _zAxisUnits;

        // Display properties
        private ImageBrush _ldChartBackground;
        
        /// <summary>
        /// Visible time window of the X axis. The view regenerates the heat map over this range,
        /// and when scrolling or zooming it keeps the range within the first and last timestamps of
        /// HvmRecord.HVMSampleData.
        /// </summary>
        private DateTime _xAxisMinValue;
        private DateTime _xAxisMaxValue;

        private double _yAxisMinValue;
        private double _yAxisMaxValue;

        /// <summary>
        /// Z scale bounds, handed back to the view together with AutoScale on each regeneration.
        /// The control's parameterless constructor seeds them from the "Options" settings,
        /// defaulting to 0 and 100.
        /// </summary>
        private double _zAxisMinValue;
        private double _zAxisMaxValue;

        private bool _autoScale;

        private string _rawMousePoint;
        private string _dateTimeMousePoint;

        private string _legendText;

        /// <summary>
        /// BuildMelvaNiaChart and the zoom-full menu index this list at its first and last entries,
        /// so it needs at least one element before either runs.
        /// </summary>
        private List<H1IntervalData> _h200Data;

        private string _annotationLocation;

        /// <summary>
        /// ClearAndRegenerateHeatMap empties this grid and refills it with a new view, so anything
        /// else it holds is removed on each regeneration.
        /// </summary>
        private Grid _chartContainer;

        /// <summary>
        /// Set by BuildMelvaNiaChart. Changing it raises no PropertyChanged, so bindings to it do
        /// not refresh.
        /// </summary>
        public ObaType ObaTypeSelected
        {
            get;
            set;
        }

        #region Constructors

        public MelvaNiaViewModel()
        {

        }

        #endregion
        #region Properties
        public HvmRecord HvmRecord
        {
            get { return _hvmRecord; }
            set
            {
                _hvmRecord = value;
                this.OnPropertyChanged("HvmRecord");
            }
        }

        public SeriesName SeriesName
        {
            get { return _seriesName; }
            set
            {
                _seriesName = value;
                this.OnPropertyChanged("SeriesName");
            }
        }

        public LDAxis SelectedAxis
        {
            get { return _selectedAxis; }
            set
            {
                _selectedAxis = value;
                this.OnPropertyChanged("SelectedAxis");
            }
        }

        public string XAxisUnits
        {
            get { return _xAxisUnits; }
            set
            {
                _xAxisUnits = value;
                this.OnPropertyChanged("XAxisUnits");
            }
        }

        public string YAxisUnits
        {
            get { return _yAxisUnits; }
            set
            {
                _yAxisUnits = value;
                this.OnPropertyChanged("YAxisUnits");
            }
        }

        public string ZAxisUnits
        {
            get { return _zAxisUnits; }
            set
            {
                _zAxisUnits = value;
                this.OnPropertyChanged("ZAxisUnits");
            }
        }

        /// <summary>
        /// ClearAndRegenerateHeatMap reads ImageSource from this brush to find the image path it
        /// redraws from, so a brush with an image source must be in place first. After a successful
        /// render it is replaced with a brush over the new image.
        /// </summary>
        public ImageBrush LdChartBackground
        {
            get { return _ldChartBackground; }
            set
            {
                _ldChartBackground = value;
                this.OnPropertyChanged("LdChartBackground");
            }
        }

        public System.DateTime XAxisMinValue
        {
            get { return _xAxisMinValue; }
            set
            {
                _xAxisMinValue = value;
                this.OnPropertyChanged("XAxisMinValue");
            }
        }

        /// <summary>
        /// BuildMelvaNiaChart reads this value and moves it later by two average sample intervals,
        /// so it must be set before that call.
        /// </summary>
        public System.DateTime XAxisMaxValue
        {
            get { return _xAxisMaxValue; }
            set
            {
                _xAxisMaxValue = value;
                this.OnPropertyChanged("XAxisMaxValue");
            }
        }

        public double YAxisMinValue
        {
            get { return _yAxisMinValue; }
            set
            {
                _yAxisMinValue = value;
                this.OnPropertyChanged("YAxisMinValue");
            }
        }
        public double YAxisMaxValue
        {
            get { return _yAxisMaxValue; }
            set
            {
                _yAxisMaxValue = value;
                this.OnPropertyChanged("YAxisMaxValue");
            }
        }

        public double ZAxisMinValue
        {
            get { return _zAxisMinValue; }
            set
            {
                _zAxisMinValue = value;
                this.OnPropertyChanged("ZAxisMinValue");
            }
        }

        public double ZAxisMaxValue
        {
            get { return _zAxisMaxValue; }
            set
            {
                _zAxisMaxValue = value;
                this.OnPropertyChanged("ZAxisMaxValue");
            }
        }

        public bool AutoScale
        {
            get { return _autoScale; }
            set
            {
                _autoScale = value;
                this.OnPropertyChanged("AutoScale");
            }
        }

        public string RawMousePoint
        {
            get { return _rawMousePoint; }
            set
            {
                _rawMousePoint = value;
                this.OnPropertyChanged("RawMousePoint");
            }
        }
        public string DateTimeMousePoint
        {
            get { return _dateTimeMousePoint; }
            set
            {
                _dateTimeMousePoint = value;
                this.OnPropertyChanged("DateTimeMousePoint");
            }
        }

        /// <summary>
        /// The view copies this into its legend label on every mouse move over the heat map.
        /// </summary>
        public string LegendText
        {
            get { return _legendText; }
            set
            {
                _legendText = value;
                this.OnPropertyChanged("LegendText");
            }
        }

        public List<H1IntervalData> H200Data
        {
            get { return _h200Data; }
            set
            {
                _h200Data = value;
                this.OnPropertyChanged("H200Data");
            }
        }

        /// <summary>
        /// Passed to LDAnnotation.AddNoteToChart as the location when the user adds a text note.
        /// </summary>
        public string AnnotationLocation
        {
            get { return _annotationLocation; }
            set
            {
                _annotationLocation = value;
                this.OnPropertyChanged("AnnotationLocation");
            }
        }

        public Grid ChartContainer
        {
            get { return _chartContainer; }
            set
            {
                _chartContainer = value;
                this.OnPropertyChanged("ChartContainer");
            }
        }
        #endregion

        #region PropertyChanged
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The name string must match the property name exactly for bindings to pick up the change.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            // Only invoke event if not null
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
