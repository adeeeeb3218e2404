/*
 * This class is the per-meter view model: it holds connection, timing, run-flag, file-listing,
 * calibration and time-zone state, plus the commands the views bind to. The constructor resets
 * that state, loads the mode icons and creates an embedded Chromium browser. It points the browser
 * at a language-specific AUDit page and subscribes to the messenger and to CalEvent. Assigning
 * AudCalBrowser attaches the browser event handlers, which refocus the page and can inject a
 * script. Keyboard commands track a Shift-then-Ctrl sequence in KeyState so that D opens developer
 * tools.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDWebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NodaTime;
using NodaTime.TimeZones;
using SpreadsheetGear;


namespace BrireTo.SelmeVex.G4.ViewModels {
    /// <summary>
    ///     Acts as the ViewModel for every display element we use in the program(SLM, FFT, HVM).
    ///     Each MeterViewModel also speaks to its own MeterModel, which actually holds the info
    ///     about the selected SLM, this is more for splitting about VM info out from Meter info
    ///     as opposed to more than one.
    /// </summary>
    public partial class MeterViewModel : BaseViewModel {
        /// <summary>
        /// Constructor resets every counter, flag and run flag before any status is processed, and
        /// creates a fresh MeterModel. The browser is created before its address is set, so the
        /// address is applied to a browser whose handlers are already attached.
        /// </summary>
        public MeterViewModel() {
#region Initialization
            MeterInstrumentMode = InstrumentMode.Unknown;
            SerialNumber = String.Empty;
            ModelNumber = String.Empty;
            DownloadCancelled = false;
            RefreshFileListPending = false;
            InPopulateStatus = false;
            FirstStatusUpdate = true;
            CommandCount = 0;
            CommandSum = 0;
            CommandAverage = 0;
            DeltaSum = 0;
            DeltaCount = 0;
            DeltaAverage = 0;
            meterOperationState = StateButtons.Initializing;
            statusTileSize = StatusType.Slow;
            sLastCommandError = String.Empty;
            meterModel = new MeterModel(0);
            CommsLatency = 0;
            previousMeterMode = "SLM";
            previousFileCount = 0;
            previousPreamp = "";
            lockMode = LockMode.Unlocked;
            lostConnectionCounter = 0;
            Calibrating = false;
            CalibrationPending = false;
            IsAudCalMode = false;

            runFlags_dataValid = false;
            runFlags_dataStored = false;
            runFlags_dataWait = false;
            runFlags_dataReset = false;
            runFlags_postRun = false;

            fileListingEntry = null;
            tmpFileList = new List<string>();

            // Each view model loads its own copies of the seven mode icons from relative
            // pack-style paths under Images; the error icon is a bitmap, the rest are PNG.
            SLMicon = new BitmapImage(new Uri(@"..\Images\SlmIcon.png", UriKind.RelativeOrAbsolute));
            FFTicon = new BitmapImage(new Uri(@"..\Images\FftIcon.png", UriKind.RelativeOrAbsolute));
            AudCalicon = new BitmapImage(new Uri(@"..\Images\AudCalIcon.png", UriKind.RelativeOrAbsolute));
            RT60icon = new BitmapImage(new Uri(@"..\Images\RT60Icon.png", UriKind.RelativeOrAbsolute));
            ERRicon = new BitmapImage(new Uri(@"..\Images\ErrIcon.bmp", UriKind.RelativeOrAbsolute));
            HVMicon = new BitmapImage(new Uri(@"..\Images\HvmIcon.png", UriKind.RelativeOrAbsolute));
            RAWicon = new BitmapImage(new Uri(@"..\Images\RawIcon.png", UriKind.RelativeOrAbsolute));
            TabType = TabType.Meter;

            // For example, with Lang.Language equal to "en" this yields "/en/AUDit/Cochlea.html",
            // which is appended to BaseUrl below.
            var audCalFilePath = "/" + Lang.Language + "/AUDit/Cochlea.html";

            // AudCalBrowser initialization
            AudCalBrowser = new ChromiumWebBrowser();
           
            // Set the default address for AudCalBrowser
            AudCalBrowserAddress = BaseUrl + audCalFilePath;
            // RefreshAudCalView is registered for the "AudCal data sync complete" string message
            // for the lifetime of this instance.
            App.Messenger.Register<string>("AudCal data sync complete", RefreshAudCalView);
            // CalResponseReceived becomes a subscriber, so every RaiseCalEvent call reaches it.
            CalEvent += CalResponseReceived;
#endregion
        }


        public WebSocket WebClient { get; private set; }
        public int SockId { get; set; }

        public IWebSocketLogger Log { get; set; }

        public bool HasEventTriggerConfigs { get; set; }
        /// <summary>
        /// Latch: it is only updated when HasConnectedWebSocket is read, and because it uses |= it
        /// stays true once any read saw a connected socket.
        /// </summary>
        public bool HadConnectedWebSocket { get; private set; } = false;
        public bool HasConnectedWebSocket {
            get {
                // Reading this getter has a side effect; code that never reads
                // HasConnectedWebSocket leaves HadConnectedWebSocket false even if the socket
                // connected.
                HadConnectedWebSocket |= this.WebClient != null && this.WebClient.IsConnected;
                return this.WebClient != null && this.WebClient.IsConnected;
            }
        }
        public InstrumentMode MeterInstrumentMode { get; set; }
        public object notifLock = new object();
        private bool handleNotif = true;
        private object _timeLock = new object();
        private ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        private int sysPropsRetryCount;

#region AudCal

        private bool _isAudCalMode;
        public bool IsAudCalMode
        {
            get { return _isAudCalMode; }
            set { Set(ref _isAudCalMode, value, "IsAudCalMode"); }
        }

        private string _audCalBrowserAddress = string.Empty;
        public string AudCalBrowserAddress
        {
            get { return _audCalBrowserAddress; }
            set { Set(ref _audCalBrowserAddress, value, "AudCalBrowserAddress"); }
        }
        /// <summary>
        /// Raised by RaiseCalEvent with a null sender, so handlers must take everything they need
        /// from CalArgs.
        /// </summary>
        public event EventHandler<CalArgs> CalEvent;

        /// <summary>
        /// Wraps the dialog result in CalArgs and invokes subscribers synchronously on the calling
        /// thread; with no subscribers the null-conditional call does nothing.
        /// </summary>
        public void RaiseCalEvent(MessageBoxResult result) {
            CalEvent?.Invoke(null, new CalArgs(result));
        }

        private IWpfWebBrowser _audCalBrowser;
        public IWpfWebBrowser AudCalBrowser
        {
            get
            {
                return _audCalBrowser;
            }

            set
            {
                // Handlers are attached only when Set reports that the reference changed and the
                // new browser is non-null; assigning the same browser again attaches nothing
                // twice.
                if(Set(ref _audCalBrowser, value, "AudCalBrowser"))
                { 
                    if (_audCalBrowser != null)
                    {
                        _audCalBrowser.ConsoleMessage += OnAudCalBrowserConsoleMessage;
                        _audCalBrowser.LoadingStateChanged += OnAudCalBrowserLoadingStateChanged;
                        ((ChromiumWebBrowser)_audCalBrowser).IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
                        // CefSharp raises FrameLoadEnd off the WPF UI thread, so focusing is
                        // posted to the browser's Dispatcher; the IsDisposed check skips browsers
                        // already torn down.
                        _audCalBrowser.FrameLoadEnd += (s, e) =>
                        {
                            var browser = s as ChromiumWebBrowser;
                            if (browser != null && !browser.IsDisposed)
                            {
                                browser.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    browser.Focus();
                                }));
                            }
                        };
                    }
                }
            }
        }

        private void OnIsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void OnAudCalBrowserConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            
        }

        /// <summary>
        /// Runs on every loading-state change, both start and finish, when App.ShowKitCfg is set;
        /// each run posts the script again.
        /// </summary>
        private void OnAudCalBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            var browser = sender as ChromiumWebBrowser;

            if(browser != null)
            {
                if(App.ShowKitCfg)
                {
                    // Marshalled to the UI dispatcher because the event is raised on a CEF thread.
                    browser.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Skipping when no JavaScript context exists yet avoids executing against
                        // a page that has not created its main frame.
                        if (browser.CanExecuteJavascriptInMainFrame)
                        {
                            // The page script waits 3000 ms, then shows the element with id
                            // configKitBtn through jQuery, so the loaded page must provide $.
                            browser.ExecuteScriptAsync
                                ("setTimeout(function () {$('#configKitBtn').show(); console.log('Calling Show Kit Button!!');}, 3000);");
                        }
                    }));
                }
            }
        }

#endregion

        public string SerialNumber { get; set; }

        public string ModelNumber { get; set; }

        public bool DownloadCancelled { get; set; }

        public bool RefreshFileListPending { get; set; }

        public bool InPopulateStatus { get; set; }

        public bool FirstStatusUpdate { get; set; }

        /// <summary>
        /// Command timing statistics; the constructor sets sum, count and average to zero and they
        /// have no change notification.
        /// </summary>
        public ulong CommandSum { get; set; }
        public uint CommandCount { get; set; }
        private ulong _commandAvg;
        public ulong CommandAverage {
            get { return this._commandAvg; }
            set { this._commandAvg = value; }
        }
        public string MeterName { get; set; }
        public bool UpgradingIntEt { get; set; }

        public DateTime PcTime { get; set; }
        public TimeSpan LastDelta { get; set; }
        /// <summary>
        /// Delta statistics use signed long sums and averages, so negative deltas are
        /// representable; they also start at zero.
        /// </summary>
        public long DeltaSum { get; set; }
        public uint DeltaCount { get; set; }
        public long DeltaAverage { get; set; }
        public long DeltaCheckCount { get; set; }

        /// <summary>
        /// Gets or sets the meter operation state.
        /// It may be Start button for Normal mode or "Stop" button
        /// or just "Download"...
        /// </summary>
        /// <value>The state of the meter operation.</value>
        public StateButtons meterOperationState { get; set; }
        public StatusType statusTileSize { get; set; }

        private bool _isClosing;

        /// <summary>
        /// Checks if the app is in the process of being closed
        /// </summary>
        public bool IsClosing
        {
            get { return _isClosing; }
            set { _isClosing = value; }
        }

        /// <summary>
        /// Only settable from inside this class; nothing else can mark the instance disposed.
        /// </summary>
        public bool IsDisposed
        {
            get;
            private set;
        }

        public ChromiumWebBrowser vmScreengrabberWebView { get; set; }
        public string sLastCommandError { get; set; }
        
        public MeterModel meterModel { get; set; }

        public double CommsLatency { get; set; }
        public string previousMeterMode { get; set; }
        public int previousFileCount { get; set; }
        public string previousPreamp { get; set; }
        public LockMode lockMode { get; set; }
        public int lostConnectionCounter { get; set; }
        public bool runFlags_dataValid { get; set; }
        public bool runFlags_dataStored { get; set; }
        public bool runFlags_dataWait { get; set; }
        public bool runFlags_dataReset { get; set; }
        public bool runFlags_postRun { get; set; }

        private DataFileInfo fileListingEntry;
        private IList<string> tmpFileList;
        private bool upgrading;
        private bool TimeSyncRequested;

        /// <summary>
        /// Fixed pause between meter commands, in milliseconds.
        /// </summary>
        private const int cmdDelay = 150;  //ms

        #region Calibration

        private bool inGettingListing = false;

        public MessageBoxResult calibratorResponse;
        public CalSettingsModel CalSettingsCache;
        public JsonMount JsSettingsMount { get; private set; }

        public string MeterFirmwareVersion { get; set; }

        public bool Calibrating { get; set; }

        public bool CalibrationPending { get; set; }
        #endregion

#region TimeZone

        private bool _usingNtpGpsTimeSync = false;

        /// <summary>
        /// Gets the available time zones as unmodifiable collection.
        /// </summary>
        /// <value>The available time zones.</value>
        public ReadOnlyCollection<TimeZoneInfo> TimeZones { get; } = TimeZoneInfo.GetSystemTimeZones();
        /// <summary>
        /// Both the zone and its Windows id start at the PC's local zone, so the pair begins
        /// consistent.
        /// </summary>
        private TimeZoneInfo _selectedTimeZone = TimeZoneInfo.Local;

        private string _selectedWinZoneId = TimeZoneInfo.Local.Id;

        public string MeterWinZoneId { get; set; } = TimeZoneInfo.Local.Id;
        private IDictionary<string, string> _ianaToAltIanaMap = new Dictionary<string, string>() {
                { "America/New_York", "US/Eastern" },
                { "America/Chicago", "US/Central" },
                { "America/Denver", "US/Mountain" },
                { "America/Phoenix", "US/Arizona" },
                { "America/Los_Angeles", "US/Pacific" },
                { "America/Tijuana", "US/Pacific" },
                { "America/Anchorage", "US/Alaska" },
                { "Pacific/Apia", "US/Samoa" },
                { "Pacific/Honolulu", "US/Hawaii" }
            };


        public bool UpgradeRequired { get; set; }

        /// <summary>
        /// Unlike SelectedTimeZone, changes here raise no property-changed notification, so bound
        /// views do not refresh.
        /// </summary>
        public bool UsingNtpGpsTimeSync {
            get {
                return this._usingNtpGpsTimeSync;
            }

            set {
                if (value != this._usingNtpGpsTimeSync) {
                    this._usingNtpGpsTimeSync = value;
                }
            }
        }

        /// <summary>
        /// Setting this does not update SelectedWinZoneId; only the SelectedWinZoneId setter keeps
        /// the two in step.
        /// </summary>
        public TimeZoneInfo SelectedTimeZone
        {
            get {
                return this._selectedTimeZone;
            }

            set {
                if (value != this._selectedTimeZone) {
                    this._selectedTimeZone = value;
                    OnPropertyChanged("SelectedTimeZone");
                }
            }
        }

        /// <summary>
        /// Setting an id also resolves the matching TimeZoneInfo, e.g. "Eastern Standard Time"
        /// selects that system zone.
        /// </summary>
        public string SelectedWinZoneId
        {
            get {
                return this._selectedWinZoneId;
            }

            set {
                if (value != this._selectedWinZoneId) {
                    // The id is stored before the lookup, so if FindSystemTimeZoneById throws for
                    // an unknown or null id, the id holds the new value while the zone keeps the
                    // old one.
                    this._selectedWinZoneId = value;
                    this._selectedTimeZone = TimeZoneInfo.FindSystemTimeZoneById(this._selectedWinZoneId);
                    // Only SelectedWinZoneId is announced; views bound to SelectedTimeZone are not
                    // told the zone changed.
                    OnPropertyChanged("SelectedWinZoneId");
                }
            }
        }

        public bool MeterTimeZoneChanged { get; set; }
        public bool NaggedOnConnect { get; set; }

        /// <summary>
        /// Gets or sets the windows to alt iana map.
        /// </summary>
        /// <value>The windows to alt iana map.</value>
        public IDictionary<string, string> IanaToAltIanaMap
        {
            get { return this._ianaToAltIanaMap; }
            set
            {
                if (this._ianaToAltIanaMap != value) {
                    this._ianaToAltIanaMap = value;
                }
            }
        }
#endregion //Time Zone



        private bool showWaitText;
        /// <summary>
        /// Raises the notification only when the value actually changes.
        /// </summary>
        public bool ShowWaitingText
        {
            get { return showWaitText; }
            set {
                if (showWaitText != value)
                {
                    showWaitText = value;
                    // Dispatcher.CurrentDispatcher is the calling thread's own dispatcher, so this
                    // Invoke runs the notification synchronously on that thread rather than moving
                    // it to the UI thread.
                    Dispatcher.CurrentDispatcher.Invoke(new Action(() => { OnPropertyChanged("ShowWaitingText"); }));
                }
            }
        }

        private string intEtFwVersion = string.Empty;
        private string hldVersion = string.Empty;
        /// <summary>
        /// Read-only view of hldVersion, which starts as an empty string.
        /// </summary>
        public string HLDVersion { get { return this.hldVersion; } }

        private bool? _isINT_ET;
        /// <summary>
        /// Gets the is int et.
        /// </summary>
        /// <value><c>true</c> if this instance is to the embedded radio module, otherwise <c>false</c>.</value>
        public bool? IsINT_ET
        {
            get {
                return this._isINT_ET;
            }

            private set {
                this._isINT_ET = value;
            }
        }

        private bool intEtConnected;

        private uint _lastPropStatus = 0;

        // property to subscribe to...
        public static event EventHandler<DisplayFileEventArgs> TranslateAndLoadFile;
        public event EventHandler Disposed;

        #region Icons
        /// <summary>
        /// Loaded once in the constructor and reused for mode display.
        /// </summary>
        private BitmapImage SLMicon;
        private BitmapImage FFTicon;
        private BitmapImage AudCalicon;
        private BitmapImage RT60icon;
        private BitmapImage ERRicon;
        private BitmapImage HVMicon;
        private BitmapImage RAWicon;
        #endregion //Icons

#region event handling
        private ICommand _mouseLeftButtonDownCommand;
        private ICommand _keyDownEventCommand;
        private ICommand _keyUpEventCommand;
        private ICommand _showDevToolsCommand;
        private ICommand _screenGrabberCopyCommand;
        private ICommand _screenGrabberSaveCommand;
        private ICommand _audCalTileStateChangingCommand;
        private ICommand _maximizeAudCalCommand;

        public ICommand MouseLeftButtonDownCommand
        {
            get {
                // Created lazily on first access and cached; the command can always execute.
                return _mouseLeftButtonDownCommand ?? (_mouseLeftButtonDownCommand = new DelegateCommand<MouseButtonEventArgs>(OnMouseLeftButtonDown, p => true));
            }
        }

        /// <summary>
        /// A double-click flips the DELTA_TIME tile's ShowInMaxNormalView and copies the result to
        /// PC_TIME, so both tiles show or hide together. For example, DELTA_TIME false gives delta
        /// true and both become true. Single clicks and null events do nothing.
        /// </summary>
        private void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var delta = false;
            if (e != null && e.ClickCount == 2) {
                // For Tile States
                delta = !MainWindow.MasterStatusObjectList.StatusComponentList
                           .Where(X => X.ItemID == SlmStatusItem.ID.DELTA_TIME).FirstOrDefault().ShowInMaxNormalView;

                MainWindow.MasterStatusObjectList.StatusComponentList
                           .Where(X => X.ItemID == SlmStatusItem.ID.DELTA_TIME)
                           .FirstOrDefault().ShowInMaxNormalView = delta;

                MainWindow.MasterStatusObjectList.StatusComponentList
                           .Where(X => X.ItemID == SlmStatusItem.ID.PC_TIME)
                           .FirstOrDefault().ShowInMaxNormalView = delta;

            }
        }

        /// <summary>
        /// 0 means no modifier sequence, 1 means Shift is held, 2 means Shift then Ctrl are held.
        /// </summary>
        public int KeyState { get; set; } = 0;

        public ICommand KeyDownEventCommand
        {
            get { return _keyDownEventCommand ?? (_keyDownEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyDown, p => true)); }
        }

        /// <summary>
        /// Shift raises KeyState only from 0 to 1, so auto-repeat cannot exceed 1. Ctrl advances
        /// only from 1 to 2, so pressing Ctrl before Shift does nothing. Trace: Shift gives 1, then
        /// Ctrl gives 2, then D opens dev tools on the originating browser and resets to 0.
        /// </summary>
        private void OnKeyDown(KeyEventArgs e)
        {
            if (e != null)
            {
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    if (KeyState < 1)
                        KeyState++;
                }

                if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                {
                    if (KeyState == 1)
                        KeyState++;
                }

                if (e.Key == Key.D && KeyState > 1)
                {
                    // The D key must come from a ChromiumWebBrowser that has finished
                    // initializing; otherwise only the reset happens.
                    var browser = e.OriginalSource as ChromiumWebBrowser;
                    if (browser != null && browser.IsBrowserInitialized) {
                        browser.ShowDevTools();
                    }

                    KeyState = 0;
                }
            }
        }

        public ICommand KeyUpEventCommand
        {
            get
            {
                return _keyUpEventCommand
                       ?? (_keyUpEventCommand = new DelegateCommand<KeyEventArgs>(OnKeyUp, p => true));
            }
        }

        /// <summary>
        /// Releasing either Shift or Ctrl drops KeyState to 0, so both must stay held until D is
        /// pressed.
        /// </summary>
        private void OnKeyUp(KeyEventArgs e)
        {
            if (e != null)
            {
                if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
                {
                    KeyState = 0;
                }

                if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
                {
                    KeyState = 0;
                }
            }
        }

        public ICommand ShowDevToolsCommand
        {
            get
            {
                // Unlike KeyDownEventCommand, this path checks no key or modifiers; any
                // KeyEventArgs from an initialized browser opens dev tools.
                return _showDevToolsCommand
                       ?? (_showDevToolsCommand = new DelegateCommand<KeyEventArgs>(e => { ShowDevTools(e); }));
            }
        }

        private void ShowDevTools(KeyEventArgs e)
        {
            if (e != null)
            {
                var browser = e.OriginalSource as ChromiumWebBrowser;
                if (browser != null && browser.IsBrowserInitialized)
                {
                    browser.ShowDevTools();
                }
            }
        }

        public ICommand ScreenGrabberCopyCommand
        {
            get {
                // Both screen-grabber commands are cached on first access and always executable.
                return _screenGrabberCopyCommand
                    ?? (_screenGrabberCopyCommand = new DelegateCommand(OnScreenGrabberCopyCommand, () => true));
            }
        }

        public ICommand ScreenGrabberSaveCommand
        {
            get
            {
                return _screenGrabberSaveCommand
                    ?? (_screenGrabberSaveCommand = new DelegateCommand(OnScreenGrabberSaveCommand, () => true));
            }
        }

        public ICommand AudCalTileStateChangingCommand
        {
            get
            {
                // Lazily creates the command once and returns it; the public setter lets a view
                // replace it, after which the replacement is returned.
                return _audCalTileStateChangingCommand = _audCalTileStateChangingCommand ?? (_audCalTileStateChangingCommand = new DelegateCommand<object>(OnAudCalTileStateChanging, p => true));
            }
            set { _audCalTileStateChangingCommand = value; }
        }

        private void OnAudCalTileStateChanging(object e)
        {

            
        }

        public ICommand MaximizeAudCalCommand
        {
            get {
               // Same lazy pattern as the AudCal tile command, including a replaceable setter.
               return _maximizeAudCalCommand = _maximizeAudCalCommand ?? (_maximizeAudCalCommand = new DelegateCommand<object>(OnMaximizeAudCal, p => true));
            }
            set { _maximizeAudCalCommand = value;}
        }

        private void OnMaximizeAudCal(object e)
        {

        }

#endregion

#region Calibration

        /// <summary>
        /// Starts as an empty JObject rather than null, so reads of lastStatus before the first
        /// status need no null check.
        /// </summary>
        private JObject lastStatus = new JObject();
        private JObject processJObject = null;
        BackgroundWorker backgroundWorker = default(BackgroundWorker);
        private bool processSuccess = false;
        private string processErrorMsg = "";

        private bool _enableDataMgrButtons = false;
        private bool _isQueryingFileList = false;
        private bool _isAudioStreamingActive = false;
        private bool _isCalibrateTabVisible = true;
        private bool _isAudioStreamingVisible = true;
        private string _singleFileProgressBarLabel;
        private string _allFilesProgressBarLabel;
        private double _progressAllFiles = 0;
        private bool _isCalibratingWithScreengrabber = false;
        private bool _calibrateShowYesButton = false;
        private bool _calibrateShowNoButton = false;
        private bool _calibrateShowCancelButton = false;
        private bool _calibrateShowOkayButton = false;
        private string _calibrateDlgText;
        private bool _screengrabberZoomButtonEnabled = false;



#endregion

#region Page Turning

        /// <summary>
        /// Page numbers start at 1, not 0.
        /// </summary>
        private uint _currentPageNum = 1;
#endregion



        private bool _is831 = false;
        private bool _is831A = false;
        private bool _is831C = false;
        private bool _isHVM200 = false;
        private bool _isHVM100 = false;
        private bool _isHVM = false;
        private bool _isMultiFileType = false;

        private string _slmModeButtonTooltip;
        private string _fftModeButtonTooltip;
        private string _audCalModeButtonTooltip;
        private string _rt60ModeButtonTooltip;

        private CalSettingsModel _calSettings = new CalSettingsModel();

        #region Ethernet
        /// <summary>
        /// Native entry points in SlmUpload.dll use the cdecl convention and receive strings as
        /// ANSI LPStr. The DLL is loaded on the first call, so a missing DLL fails at that call
        /// rather than at startup.
        /// </summary>
        [DllImport("SlmUpload.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int UploadFirmwareWizardG4([MarshalAs(UnmanagedType.LPStr)] string connectionString, bool bLoadMode);
        /// <summary>
        /// Public, unlike the wizard variant; the bool is marshalled explicitly as a 4-byte Win32
        /// BOOL and the int result is returned unchanged.
        /// </summary>
        [DllImport("SlmUpload.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UploadNoWizard(SBCUploadType type, [MarshalAs(UnmanagedType.LPStr)] string connectionString, [MarshalAs(UnmanagedType.LPStr)] string filename, [MarshalAs(UnmanagedType.Bool)] bool bLoadMode);
        #endregion
    }
}
