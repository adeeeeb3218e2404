/*
 * Backs a calibration history tab. It loads the history log while holding a named single-access
 * resource, lists each distinct meter key, filters histories by calibration type and optionally by
 * one meter, and builds spectrum rows and graph points for what is selected. Changing ShowMeter,
 * SelectedMeter or SelectedView reruns UpdateActiveHistories and then UpdateActiveHistoryGraph, in
 * that order, because the graph reads ActiveHistories. Replacing ActiveHistories selects its first
 * item, which rebuilds ActiveSpectra. Calibrations that arrive through the messenger are added on
 * the UI dispatcher, and the views are refreshed only when at least one is new. The graph build
 * updates _min and _max, which Minimum and Maximum pad.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using BrireTo.SelmeVex.G4;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Properties;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    /// <summary>
    /// Presents the model's calibration histories as bound lists, headers and graph points, with
    /// the selection and view kind driving what is shown.
    /// </summary>
    public class CalHistoryViewModel : BaseViewModel
    {
        #region Private members

        private CalHistoryModel _model;
        private ShowMeter _showMeter;
        /// <summary>
        /// Set during each graph build, and true only if some plotted history is an LD-Prm2103
        /// preamp with spectral data.
        /// </summary>
        private bool _isPrm2103;
        /// <summary>
        /// _min and _max hold the smallest and largest calibration offset among the graphed rows.
        /// They start at 10000 and -10000 so that the first offset seen replaces both.
        /// </summary>
        private double _min;
        private double _max;

        private ObservableCollection<Calibration> _activeHistories = new ObservableCollection<Calibration>();
        private ObservableCollection<SpectraData> _activeSpectra = new ObservableCollection<SpectraData>();
        private ObservableCollection<GraphData> _activeHistoryGraph = new ObservableCollection<GraphData>();
        private Calibration _selectedHistory = new Calibration();
        private IList<string> _availableMeters = new List<string>();
        private string _selectedMeter = string.Empty;
        private string _calHistoryHeader = string.Empty;
        private string _calCheckHistoryHeader = string.Empty;
        private CalibrationType _selectedView = CalibrationType.LegacyCalibration;

        /// <summary>
        /// Allows SelectedHistory to move SelectedMeter to the selected item's meter once.
        /// UpdateActiveHistoryGraph sets it back to true after it builds a non-empty graph.
        /// </summary>
        private bool firstTimeThru = true;

        #endregion

        #region Public properties

        /// <summary>
        /// Pads the axis by 5 below the smallest offset. For offsets from -0.3 to 0.4, Minimum is
        /// -5.3 and Maximum is 5.4. The setter stores the raw value without the padding.
        /// </summary>
        public double Minimum
        {
            get { return _min - 5; }
            set { _min = value; }
        }

        public double Maximum
        {
            get { return _max + 5; }
            set { _max = value; }
        }

        /// <summary>
        /// The active histories are rebuilt before the graph because the graph filters
        /// ActiveHistories.
        /// </summary>
        public ShowMeter ShowMeter
        {
            get { return _showMeter; }
            set
            {
                if (_showMeter != value)
                {
                    _showMeter = value;
                    OnPropertyChanged("ShowMeter");

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        /// <summary>
        /// Equality here is by reference, so any newly built list counts as a change. When nothing
        /// is selected yet, the first key is chosen, and that runs SelectedMeter's updates.
        /// </summary>
        public IList<string> AvailableMeters
        {
            get { return _availableMeters; }
            set
            {
                if (_availableMeters != value)
                {
                    _availableMeters = value;
                    OnPropertyChanged("AvailableMeters");

                    if (_availableMeters.Count > 0 && string.IsNullOrEmpty(SelectedMeter))
                        SelectedMeter = _availableMeters[0];
                }
            }
        }

        /// <summary>
        /// Any change re-filters the histories and rebuilds the graph for the new meter key.
        /// </summary>
        public string SelectedMeter
        {
            get { return _selectedMeter; }
            set
            {
                if (_selectedMeter != value)
                {
                    _selectedMeter = value;
                    OnPropertyChanged("SelectedMeter");

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        public string CalHistoryHeader
        {
            get { return _calHistoryHeader; }
            set 
            { 
                if (_calHistoryHeader != value)
                {
                    _calHistoryHeader = value;
                    OnPropertyChanged("CalHistoryHeader");
                }
            }
        }

        public string CalCheckHistoryHeader
        {
            get { return _calCheckHistoryHeader; }
            set 
            { 
                if (_calCheckHistoryHeader != value)
                {
                    _calCheckHistoryHeader = value;
                    OnPropertyChanged("CalCheckHistoryHeader");
                }
            }
        }

        /// <summary>
        /// IsCalView and IsCalCheckView are derived from this value, so they are notified along
        /// with it.
        /// </summary>
        public CalibrationType SelectedView
        {
            get { return _selectedView; }
            set
            {
                if (_selectedView != value)
                {
                    _selectedView = value;
                    OnPropertyChanged("SelectedView");
                    OnPropertyChanged("IsCalView");
                    OnPropertyChanged("IsCalCheckView");

                    UpdateActiveHistories();
                    UpdateActiveHistoryGraph();
                }
            }
        }

        /// <summary>
        /// Setting true switches to the legacy calibration view. Setting false leaves SelectedView
        /// as it is, so unchecking a bound option never changes the view.
        /// </summary>
        public bool IsCalView
        {
            get { return CalibrationType.LegacyCalibration == SelectedView; }
            set { SelectedView = value ? CalibrationType.LegacyCalibration : SelectedView; }
        }

        public bool IsCalCheckView
        {
            get { return CalibrationType.LegacyCalCheck == SelectedView; }
            set { SelectedView = value ? CalibrationType.LegacyCalCheck : SelectedView; }
        }

        public bool IsPrm2103
        {
            get { return _isPrm2103; }
            set
            {
                if (_isPrm2103 != value)
                {
                    _isPrm2103 = value;
                    OnPropertyChanged("IsPrm2103");    
                }
            }
        }

        public CalHistoryModel CalHistoryModel
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// The first item is selected before the list change is announced. An empty or null list
        /// leaves the previous SelectedHistory in place.
        /// </summary>
        public ObservableCollection<Calibration> ActiveHistories
        {
            get
            {
                return _activeHistories;
            }
            set
            {
                if (_activeHistories != value)
                {
                    _activeHistories = value;
                    if (_activeHistories != null && _activeHistories.Count > 0)
                        SelectedHistory = _activeHistories[0];
                    
                    OnPropertyChanged("ActiveHistories");
                }
            }
        }

        /// <summary>
        /// Rebuilds the spectra first. Then, while firstTimeThru is set, it moves SelectedMeter to
        /// this history's model and serial key. That move reruns UpdateActiveHistories, which sets
        /// SelectedHistory again, but by then firstTimeThru is false, so the recursion stops after
        /// one round.
        /// </summary>
        public Calibration SelectedHistory
        {
            get { return _selectedHistory; }
            set
            {
                if (_selectedHistory != value)
                {
                    _selectedHistory = value;
                    OnPropertyChanged("SelectedHistory");
                    UpdateActiveSpectra();

                    try
                    {
                        // The key is built as MeterModel, a space, then SerialNumber, and is
                        // compared with SelectedMeter, which holds ModelSerialKey values. A null
                        // history throws here, and the catch below clears the field directly, with
                        // no notification and no refresh.
                        string key = _selectedHistory.MeterModel + " " + _selectedHistory.SerialNumber;
                        if (SelectedMeter != key && firstTimeThru)
                        {
                            firstTimeThru = false;
                            SelectedMeter = key;
                        }
                    }
                    catch (NullReferenceException)
                    {
                        _selectedMeter = "";
                    }
                }
            }
        }

        public ObservableCollection<SpectraData> ActiveSpectra
        {
            get
            {
                return _activeSpectra;
            }
            set
            {
                if (_activeSpectra != value)
                {
                    _activeSpectra = value;
                    OnPropertyChanged("ActiveSpectra");
                }
            }
        }

        public ObservableCollection<GraphData> ActiveHistoryGraph
        {
            get
            {
                return _activeHistoryGraph;
            }
            set
            {
                if (_activeHistoryGraph != value)
                {
                    _activeHistoryGraph = value;
                    OnPropertyChanged("ActiveHistoryGraph");
                }
            }
        }
        #endregion

        #region Constructor(s)
        /// <summary>
        /// Uses a fresh model. The other constructor loads its log.
        /// </summary>
        public CalHistoryViewModel() : this(new CalHistoryModel()) { }

        /// <summary>
        /// Opens as an offline tab, titled from the calibration histories resource.
        /// </summary>
        public CalHistoryViewModel(CalHistoryModel model)
            : base(Resources.GIDS_CALIBRATION_HISTORIES, ConnectionTypes.Offline, string.Empty) 
        {
            this._model = model;

            // The same sentinels as the graph build, so nothing is graphed until real offsets
            // replace them.
            _min = 10000;
            _max = -10000;


            // Load the calibration history log file.
            try
            {
                // The log is read only while the named resource is held. If the resource cannot be
                // obtained within its timeout, a TimeoutException goes to the handler below and
                // the model keeps whatever it already has.
                using (new SingleAccessResource(3000, "CalHistoryLogAccess"))
                {
                    _model.LoadLogFile();
                }
                // The meter list is built only after a successful load.
                UpdateAvailableMeters();
            }
            catch (TimeoutException e)
            {
                string msg = e.Message;
                LogFile.WriteLog("Timeout waiting for access to calibration history log file:" + msg);
                msg = "The Calibration History log file is in use by another instance of G4. Calibration Histories will not be available.";

                // The timer runs its callback once after 3000 ms, because its period is
                // Timeout.Infinite. The callback shows the message on the UI thread and then
                // disposes the timer through the captured variable, which is why that variable is
                // declared before the lambda.
                Timer timer = null;
                TimerCallback timerCallback = obj =>
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        MsgBox.Show(msg, Resources.GIDS_INFO, MessageBoxButton.OK,
                                     MessageBoxImage.Information);
                    });
                    timer.Dispose();
                };
                timer = new Timer(timerCallback, null, 3000, Timeout.Infinite);

            }

            // This is registered even when loading timed out, so calibrations received later are
            // still added to whatever the model holds. They are sent from worker threads, so they
            // are added on the UI thread, which owns the bound lists and the history's view.
            App.Messenger.Register<IList<Calibration>>("Add Calibration", p => App.Current.Dispatcher.Invoke(() => AddCalibrations(p)));
            // The tab's colour comes from the application resource dictionary key TabColorConfig.
            TabColor = (Color)Application.Current.Resources["TabColorConfig"];
            TabType = TabType.CalHistory;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Adds each calibration the model accepts as unique and counts them. Duplicates are
        /// skipped. An empty list, or one made only of duplicates, triggers no refresh.
        /// </summary>
        private void AddCalibrations(IList<Calibration> calibrations)
        {
            int n = 0;

            foreach (Calibration cal in calibrations)
            {
                if (AddUniqueHistory(cal)) n++;
            }

            if (n > 0)
            {
                // Update only after saving all of the new calibrations.
                CalHistoryModel.CalculateDeviations();
                UpdateAvailableMeters();
                UpdateActiveHistories();
                UpdateActiveHistoryGraph();
            }
        }

        /// <summary>
        /// Delegates to the model with a false flag and reports whether the calibration was added.
        /// </summary>
        private bool AddUniqueHistory(Calibration cal)
        {
            return CalHistoryModel.AddUniqueHistory(cal, false);
        }

        /// <summary>
        /// True when a history is selected and it reports more than zero bins. Any exception from
        /// reading it gives false.
        /// </summary>
        public bool SpectralDataAvailable
        {
            get
            {
                try
                {
                    return (SelectedHistory != null && (SelectedHistory.Bins > 0));
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Collects each ModelSerialKey once, in first-seen order. The ObservableCollection is only
        /// an intermediate copy of the model's list.
        /// </summary>
        private void UpdateAvailableMeters()
        {
            List<string> newKeys = new ObservableCollection<Calibration>(CalHistoryModel.CalHistories.Select(h => h).ToList()).Select(x => x.ModelSerialKey).Distinct().ToList();

            // If this list changes, please make sure the ModelSerialKey conversion is mirrored like below in UpdateActiveHistories
            AvailableMeters = new List<string>(newKeys);

            // Keeps the current meter if it still exists and otherwise falls back to the first
            // key. An empty list leaves SelectedMeter unchanged.
            if (AvailableMeters.Count > 0)
            {
                if (!AvailableMeters.Contains(SelectedMeter))
                {
                    SelectedMeter = AvailableMeters[0];
                }
            }
        }


        /// <summary>
        /// Filters by the selected calibration type and sorts by meter key, then preamp name, then
        /// newest date first. In any ShowMeter mode other than One, all meters stay in the list.
        /// </summary>
        public void UpdateActiveHistories()
        {
            List<Calibration> newHistories = CalHistoryModel.CalHistories.Where(h => h.CalibrationType == SelectedView).OrderBy(h => h.ModelSerialKey).ThenBy(h => h.PreampName).ThenByDescending(h => h.CalibrationDate).ToList();

            if (ShowMeter.One == ShowMeter)
            {
                // An empty selection is filled directly from the first available key, without a
                // notification or a recursive refresh, so the filter below has a meter to match.
                if (string.IsNullOrEmpty(_selectedMeter) && _availableMeters.Count > 0)
                {
                    _selectedMeter = _availableMeters[0];
                }

                newHistories = newHistories.Where(h => h.ModelSerialKey == SelectedMeter).ToList();
            }

            ActiveHistories = new ObservableCollection<Calibration>(newHistories);
   
            // Tells other parts of the program, through the messenger, to return focus to the
            // history list, and passes the current view name.
            App.Messenger.NotifyColleagues("Return focus of CalHistory tab to the CalHistoryList", SelectedView.ToString());
        }

        /// <summary>
        /// Clears the bound collection in place first, so a history without spectral data shows an
        /// empty list instead of the previous one.
        /// </summary>
        private void UpdateActiveSpectra()
        {
            ActiveSpectra.Clear();

            if (SpectralDataAvailable)
            {
                IList<SpectraData> sd = new List<SpectraData>();

                int bins;
                // Any bin count other than the full-octave count is treated as third octave, so
                // SpectralData must hold at least ThirdOctaveBins values in that case.
                ObaBandwidth bandwidth = (SlmConstants.FullOctaveBins == SelectedHistory.Bins) ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;

                if (ObaBandwidth.FullOctave == bandwidth)
                {
                    bins = SlmConstants.FullOctaveBins;
                }
                else
                {
                    bins = SlmConstants.ThirdOctaveBins;
                }

                for (int i = 0; i < bins; i++)
                {
                    SpectraData data = new SpectraData();
                    data.Frequency = SlmConstants.GetObaFrequencyLabel(bandwidth, i, LabelFormat.LDNomenclature, true);
                    data.Level = SelectedHistory.SpectralData[i];

                    sd.Add(data);
                }

                ActiveSpectra = new ObservableCollection<SpectraData>(sd);
            }
        }

        /// <summary>
        /// Re-filters ActiveHistories by SelectedMeter, so the graph shows only one meter even when
        /// the list shows all of them. Points run from oldest to newest.
        /// </summary>
        private void UpdateActiveHistoryGraph()
        {
            ActiveHistoryGraph.Clear();

            IList<GraphData> graphData = new List<GraphData>();
            List<Calibration> newHistories = ActiveHistories.Where(h => h.ModelSerialKey == SelectedMeter).OrderBy(h => h.CalibrationDate).ToList();

            string format = string.Empty;
            string formatCheck = string.Empty;
            bool needTwo = false;

            // Zero rows uses the "no data" formats. Exactly one row asks for two or more. Two or
            // more rows uses the history formats. With one row, the header asks for more data even
            // though that single point is still graphed.
            switch (newHistories.Count)
            {
                case 0:
                    format = Resources.GIDS_noDataAvailableFor;
                    formatCheck = Resources.GIDS_noDataAvailableFor;
                    break;
                case 1:
                    needTwo = true;
                    break;
                default:
                    format = Resources.GIDS_calibrationHistoryFor;
                    formatCheck = Resources.GIDS_calibrationCheckHistoryFor;
                    break;
            }                  
            
            // An empty SelectedMeter overrides the count and gives the plain "no data" text.
            CalHistoryHeader = string.IsNullOrEmpty(SelectedMeter) ? Resources.GIDS_noDataAvailable : 
                               needTwo ? Resources.GIDS_needTwoOrMore : string.Format(format, SelectedMeter);

            CalCheckHistoryHeader = string.IsNullOrEmpty(SelectedMeter) ? Resources.GIDS_noDataAvailable :
                                    needTwo ? Resources.GIDS_needTwoOrMore : string.Format(formatCheck, SelectedMeter);

            // Cleared on each build and set again only if a qualifying row appears below.
            IsPrm2103 = false;

            // With no rows, the graph stays cleared and _min and _max keep their previous values.
            if (newHistories.Count > 0)
            {
                _min = 10000;
                _max = -10000;

                foreach (Calibration h in newHistories)
                {
                    GraphData data = new GraphData();
                    data.Preamp = h.PreampType;
                    // The stored date is a count of seconds after SlmConstants.Epoch.
                    data.CalibrationDate = SlmConstants.Epoch.AddSeconds(h.CalibrationDate);
                    data.CalibrationOffset = h.CalibrationOffset;
                    data.StandardLevel = h.CalibrationLevel;
                    data.MeasuredLevel = h.CalibrationScale;
                    // The band values start as NaN, so rows that are not LD-Prm2103 carry no band
                    // points.
                    data.X1 = double.NaN;
                    data.X2 = double.NaN;
                    data.X3 = double.NaN;
                    data.X4 = double.NaN;
                    data.X5 = double.NaN;

                    // Tracks the offset range for the axis. For offsets 0.2, -0.1 and 0.5, _min
                    // becomes -0.1 and _max becomes 0.5, so the axis runs from -5.1 to 5.5.
                    if (data.CalibrationOffset < _min) _min = data.CalibrationOffset;
                    if (data.CalibrationOffset > _max) _max = data.CalibrationOffset;

                    // If the current history item is for an LD-Prm2103 then add the spectral band
                    // data for graphing.
                    if (PreampType.LDPrm2103 == h.PreampType && h.SpectralDataAvailable)
                    {
                        IsPrm2103 = true;
                        ObaBandwidth bw = (SlmConstants.FullOctaveBins == h.Bins) ? ObaBandwidth.FullOctave : ObaBandwidth.ThirdOctave;

                        // Five fixed band indices are read for each bandwidth: 2, 5, 7, 9 and 10
                        // for full octave, and 7, 16, 22, 28 and 31 for third octave. SpectralData
                        // therefore needs at least 11 or 32 entries.
                        int n = (ObaBandwidth.FullOctave == bw) ? 2 : 7;
                        data.X1 = h.SpectralData[n];

                        n = (ObaBandwidth.FullOctave == bw) ? 5 : 16;
                        data.X2 = h.SpectralData[n];

                        n = (ObaBandwidth.FullOctave == bw) ? 7 : 22;
                        data.X3 = h.SpectralData[n];

                        n = (ObaBandwidth.FullOctave == bw) ? 9 : 28;
                        data.X4 = h.SpectralData[n];

                        n = (ObaBandwidth.FullOctave == bw) ? 10 : 31;
                        data.X5 = h.SpectralData[n];
                    }

                    graphData.Add(data);
                }

                ActiveHistoryGraph = new ObservableCollection<GraphData>(graphData);

                // Re-arms the one-time meter sync in SelectedHistory for the next selection.
                this.firstTimeThru = true;
            }
        }
        #endregion

        #region Public classes

        /// <summary>
        /// One row of the spectrum list: a band's frequency label and its level. Each setter raises
        /// a change notification only when the value actually differs.
        /// </summary>
        public class SpectraData : ObservableObject
        {
            private string _frequency;
            public string Frequency
            {
                get { return _frequency; }
                set
                {
                    if (_frequency != value)
                    {
                        _frequency = value;
                        OnPropertyChanged("Frequency");
                    }
                }
            }

            private double _level;
            public double Level
            {
                get { return _level; }
                set
                {
                    if (_level != value)
                    {
                        _level = value;
                        OnPropertyChanged("Level");
                    }
                }
            }
        }

        /// <summary>
        /// One graph point per calibration: the date, offset, standard and measured levels, and the
        /// five band values X1 to X5. Preamp is a plain auto-property and raises no notification.
        /// </summary>
        public class GraphData : ObservableObject
        {
            public PreampType Preamp { get; set; }

            /// <summary>
            /// Defaults to SlmConstants.Epoch, the same base the builder adds the stored seconds
            /// to.
            /// </summary>
            private DateTime _calibrationDate = SlmConstants.Epoch;
            public DateTime CalibrationDate
            {
                get { return _calibrationDate; }
                set
                {
                    if (_calibrationDate != value)
                    {
                        _calibrationDate = value;
                        OnPropertyChanged("CalibrationDate");
                    }
                }
            }

            private string _calibrationDateStr = string.Empty;
            public string CalibrationDateStr
            {
                get { return _calibrationDateStr; }
                set
                {
                    if (_calibrationDateStr != value)
                    {
                        _calibrationDateStr = value;
                        OnPropertyChanged("CalibrationDateStr");
                    }
                }
            }

            private double _calibrationOffset;
            public double CalibrationOffset
            {
                get { return _calibrationOffset; }
                set
                {
                    if (_calibrationOffset != value)
                    {
                        _calibrationOffset = value;
                        OnPropertyChanged("CalibrationOffset");
                    }
                }
            }

            private double _standardLevel;
            public double StandardLevel
            {
                get { return _standardLevel; }
                set
                {
                    if (_standardLevel != value)
                    {
                        _standardLevel = value;
                        OnPropertyChanged("StandardLevel");
                    }
                }
            }

            private double _measuredLevel;
            public double MeasuredLevel
            {
                get { return _measuredLevel; }
                set
                {
                    if (_measuredLevel != value)
                    {
                        _measuredLevel = value;
                        OnPropertyChanged("MeasuredLevel");
                    }
                }
            }

            /// <summary>
            /// X1 to X5 default to 0 here. The graph builder sets them to NaN or to band levels.
            /// </summary>
            private double _x1;
            public double X1
            {
                get { return _x1; }
                set
                {
                    if (_x1 != value)
                    {
                        _x1 = value;
                        OnPropertyChanged("X1");
                    }
                }
            }

            private double _x2;
            public double X2
            {
                get { return _x2; }
                set
                {
                    if (_x2 != value)
                    {
                        _x2 = value;
                        OnPropertyChanged("X2");
                    }
                }
            }

            private double _x3;
            public double X3
            {
                get { return _x3; }
                set
                {
                    if (_x3 != value)
                    {
                        _x3 = value;
                        OnPropertyChanged("X3");
                    }
                }
            }

            private double _x4;
            public double X4
            {
                get { return _x4; }
                set
                {
                    if (_x4 != value)
                    {
                        _x4 = value;
                        OnPropertyChanged("X4");
                    }
                }
            }

            private double _x5;
            public double X5
            {
                get { return _x5; }
                set
                {
                    if (_x5 != value)
                    {
                        _x5 = value;
                        OnPropertyChanged("X5");
                    }
                }
            }
        }

        #endregion
    }
}
