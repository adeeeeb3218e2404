/*
 * Code-behind for the WPF tab that shows one connected meter. It connects the tab's controls to
 * its MeterViewModel, which it takes from DataContext in OnLoaded; until then viewModel is null,
 * and most handlers check for that. The Run, Pause, Stop and Store buttons are driven by a small
 * state table: a handler copies viewModel.meterOperationState, runs it through
 * UpdateOpsButtonsStates and one of the Enter*State methods, which redraw all three copies of each
 * button, and writes the new state back. The file list downloads and deletes files on background
 * tasks and returns to the UI through the Dispatcher. Three embedded Chromium browsers are pointed
 * at pages served by the meter, and the tile and tab handlers switch between those pages. Dispose,
 * which runs when the view model reports it was disposed, unhooks and closes the browsers and
 * releases the timer, token source and view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Media.Imaging;
using CefSharp;
using SpreadsheetGear;
using Syncfusion.Windows.Shared;
using System.Linq;
using Syncfusion.Windows.Tools.Controls;
using System.IO;
using System.Windows.Markup;
using Newtonsoft.Json.Linq;
using CefSharp.Wpf;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;

using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.G4.Views;
using DelegateCommand = BrireTo.SelmeVex.LDCommon.Mvvm.DelegateCommand;

namespace BrireTo.SelmeVex.G4.Views
{
    public partial class MeterView : UserControl
    {
        /// <summary>
        /// Runs before DataContext is set, so it only registers messenger handlers and copies the
        /// shared download options into the checkboxes. Each handler it registers must cope with a
        /// null viewModel: UpdateOpsButtons and UpdateScreenGrabber return early in that case.
        /// </summary>
        public MeterView()
        {
            this.InitializeComponent();
            // Wait cursor while the tab is being built. OnLoaded sets it again and turns it back
            // to Arrow once the key bindings are in place.
            this.Cursor = System.Windows.Input.Cursors.Wait;
            DownloadStatusPanel.Visibility = Visibility.Hidden;
            this.ManagerMaintTabs.Visibility = System.Windows.Visibility.Visible;
            // A token source exists from the start so DownloadCancelButton_Click always has
            // something to cancel. DownloadFiles disposes it and creates a fresh one for every
            // download.
            this.tokenSource = new CancellationTokenSource();  // Support for pressing cancel during file uploads

            // The payload is ignored. Any sender can ask every open meter tab to redraw its
            // operation and mode buttons from the current view-model state.
            App.Messenger.Register<string>("Update state of Ops buttons", p =>
            {
                this.UpdateOpsButtons();
            });

            // The payload is a tab header. UpdateScreenGrabber compares it with viewModel.Header,
            // so only the matching tab reloads its page.
            App.Messenger.Register<string>("Update your ScreenGrabber.", p =>
            {
                    // Checks the value that was received 
                    // and reacts accordingly
                    this.UpdateScreenGrabber(p);
            });

            // The download options are static on MainWindowViewModel and shared by every meter
            // tab, so a tab coming to the front re-reads them in case another tab changed them.
            App.Messenger.Register<string>("A meter tab is being made active", p =>
            {
                this.UpdateDownloadOptionsCheckboxes();
            });

            // The payload "CALCHK" selects a calibration check. Any other string starts a full
            // calibration, and nothing happens unless the view model has CalibrationPending set.
            App.Messenger.Register<string>("Begin calibration process for an 831A", p =>
            {
                this.Begin831ACalibration(p);
            });

            // Every status change from the settings mount is pushed into the screen grabber page.
            // Dispose removes this subscription before disposing the mount.
            currentSettingsMount.StatusUpdated += this.G4Comm_StatusUpdated;

            // Starting values come from the static options, so a new tab opens with whatever the
            // last tab left.
            AutomergeHVM100RecordsCheckbox.IsChecked = MainWindowViewModel.AutomergeHVM100Records;
            LogFile.WriteLog("MeterView() Setting checkbox for 'OpenFilesAfterDownload': " + MainWindowViewModel.OpenFilesAfterDownload.ToString());
            OpenFilesAfterDownloadCheckbox.IsChecked = MainWindowViewModel.OpenFilesAfterDownload;
            CreateXlsxFileCheckbox.IsChecked = MainWindowViewModel.ExportFilesToXlsx;
            AddGeneralInfoCheckbox.IsChecked = MainWindowViewModel.ShowGeneralInfoDialog;
            SpecifySubfolderCheckbox.IsChecked = MainWindowViewModel.SpecifyDownloadSubfolder;
            ShowAllFilesCheckbox.IsChecked = MainWindowViewModel.ShowFilesForAllModes;
        }

        /// <summary>
        /// Upper limit in device-independent units for the meter manager browser width in
        /// MaintTabGroup_SizeChanged. A tab 600 wide gives a browser 450 wide; a tab 300 wide gives
        /// 300.
        /// </summary>
        private const double CAL_TAB_WIDTH = 450;
        /// <summary>
        /// Mapped to the view model's JsSettingsMount in OnLoaded. It raises StatusUpdated, which
        /// drives G4Comm_StatusUpdated, and Dispose unhooks it, disposes it and sets it to null.
        /// </summary>
        BrireTo.SelmeVex.G4.Core.JsonMount currentSettingsMount = new JsonMount();
        /// <summary>
        /// Prefix of a screen grabber console message. Whatever follows it is passed to
        /// ValidateCloud; "ValidateCloud:xyz" hands over "xyz".
        /// </summary>
        private const string VALIDATE_CLOUD = "ValidateCloud:";
        private CancellationTokenSource tokenSource;  // Support for pressing cancel during file uploads
        /// <summary>
        /// Set by DeleteSelectedFiles and cleared in the continuation of the delete task. While it
        /// is set, the refresh button does nothing.
        /// </summary>
        private bool deleteFilesInProgress = false;  // Support for disabling some list functionality during file deletion
        /// <summary>
        /// One-shot timer started in OnLoaded that asks for the meter properties once, 2 seconds
        /// after loading.
        /// </summary>
        private System.Threading.Timer RefreshTimer;
        /// <summary>
        /// Null until OnLoaded and again after Dispose. Handlers that may run outside those times
        /// check it before use.
        /// </summary>
        private MeterViewModel viewModel;
        /// <summary>
        /// Created in OnLoaded around the meter manager browser and exposed to its page as
        /// "audioBackend". CancelStopAudioStream stops it when the user agrees to leave streaming.
        /// </summary>
        private AudioStreaming audioStreamingComm;
        /// <summary>
        /// mutex and inProcess let DisableStateChangeButtons run one disable/re-enable cycle at a
        /// time. A call made while a cycle is pending returns at once.
        /// </summary>
        private object mutex = new object();
        private bool inProcess = false;
        /// <summary>
        /// Multiplier on the tile animation duration before the tile buttons and browsers come
        /// back. An animation of 400 ms gives a delay of 700 ms.
        /// </summary>
        private const double DELAY_FACTOR = 1.75;
        /// <summary>
        /// The header last clicked in tbSorter_MouseDown. Clicking the same header again flips
        /// bDesc.
        /// </summary>
        private object lastSort;
        /// <summary>
        /// Direction flag passed to Utility.Sort. It starts true and is kept, not reset, when a
        /// different header is clicked.
        /// </summary>
        private bool bDesc = true;
        /// <summary>
        /// Sends the settings mount's status to the screen grabber page as a setRunningState(...)
        /// call. The status text is placed unquoted, so the page receives it as a JavaScript
        /// expression. The script runs only when the browser can execute JavaScript in its main
        /// frame. Any exception raised while building or sending the script is logged and not
        /// rethrown.
        /// </summary>
        private void G4Comm_StatusUpdated(object sender,EventArgs e)
        {
            try
            {
                string js = $"setRunningState({currentSettingsMount.Status.ToString()})";
                if ((bool)myScreengrabberWebView?.CanExecuteJavascriptInMainFrame)
                {
                    myScreengrabberWebView.ExecuteScriptAsync(js);
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteLog("Status: " + ex.Message);
            }
        }
        #region OnLoad/OnUnLoad
        /// <summary>
        /// DataContext must already be a MeterViewModel when the control loads, because the next
        /// line subscribes to it without a null check. The work runs in this order: view-model
        /// wiring, early exit if the tab is closing, hiding controls by model, loading button
        /// images, the property timer, key bindings, the DPI margin tweak, and finally status
        /// polling and tile setup.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            viewModel = this.DataContext as MeterViewModel;
            viewModel.Disposed += ViewModel_Disposed;
            // Each expander is switched through both states and ends up the same way every time:
            // download options collapsed, status expanded.
            this.DwnLdOptionsExpander.IsExpanded = true; this.DwnLdOptionsExpander.IsExpanded = false;
            this.StatusExpander.IsExpanded = false; this.StatusExpander.IsExpanded = true;
            // If the XAML did not supply a meter manager browser, one is created, so
            // AudioStreaming and the RegisterJsObject call below always have a browser.
            if (MeterManagerBrowser == null) {  MeterManagerBrowser = new ChromiumWebBrowser(); }
            audioStreamingComm = new AudioStreaming(viewModel.meterModel, MeterManagerBrowser);
            // Scripts in the meter manager page reach the AudioStreaming object as "audioBackend".
            // Scripts in the AudCal page reach a SavePDFBridge as "audCalBridge".
            this.MeterManagerBrowser.RegisterJsObject("audioBackend", this.audioStreamingComm, null);
            this.BrowserAudCal.RegisterJsObject("audCalBridge", new SavePDFBridge("audCalReportDir"), null);
            // The view model reloads this browser when its AudCal data was synced.
            viewModel.AudCalBrowser = this.BrowserAudCal;

            #region MapSettingsJson
            // Mapping is done here rather than in the constructor, because the view model's
            // JsSettingsMount is first available now.
            currentSettingsMount.MapSettings(viewModel.JsSettingsMount);
            #endregion

            if (viewModel.meterModel.IsHVM())
            {
                MaximizeToScreenGrabber.Visibility = Visibility.Hidden;
            }
            // A tab whose view model is already closing asks the main window to close it and stops
            // here. The timer, images, key bindings and status polling below are never set up for
            // it.
            if (viewModel.IsClosing)
            {
                LogFile.WriteLog("MeterView OnLoaded() calling CloseTab() via message");
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", this.viewModel.Header);
                return;
            }

            this.Cursor = System.Windows.Input.Cursors.Wait;

            // Audio streaming stays visible only on USB or TCP/IP connections and only for 831 or
            // 831C meters. Each of the two checks can only hide it, never show it.
            if (viewModel.ConnectionType != ConnectionTypes.USB && viewModel.ConnectionType != ConnectionTypes.TCPIP)
            {
                viewModel.IsAudioStreamingVisible = false;
            }
            if (!viewModel.meterModel.Is831() && ! viewModel.meterModel.Is831C())
            {
                viewModel.IsAudioStreamingVisible = false;
            }
            // HVM meters have no pause, lock, copy or save functions in this view. Both HVM
            // branches below also hide the Calibrate tab.
            if (viewModel.IsHVM)
            {
                this.PauseButton.Visibility = Visibility.Collapsed; 
                this.NormalPauseButton.Visibility = Visibility.Collapsed; 
                this.MinPauseButton.Visibility = Visibility.Collapsed;
                this.BtnLockMeter.Visibility = Visibility.Collapsed;

                this.btnCopy.Visibility = Visibility.Hidden;
                this.btnSave.Visibility = Visibility.Hidden;

                // HVM200 hides Store and Reset. Other HVM models keep them but hide Reboot and
                // Cert Reminders and show the recovery button.
                if (this.viewModel.IsHVM200)
                {
                    //Small Junction - store manually, Large Junction - auto store not manual
                    this.StoreButton.Visibility = Visibility.Collapsed;
                    this.NormalStoreButton.Visibility = Visibility.Collapsed;
                    this.MinStoreButton.Visibility = Visibility.Collapsed;
                    this.BtnResetMeter.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.BtnRebootMeter.Visibility = Visibility.Collapsed;                    
                    //HVM100s & certs: hide cert reminders menu item 
                    this.BtnCertReminders.Visibility = Visibility.Collapsed;
                    // The HVM100 takes its options back with a recovery code.
                    this.BtnHvm100Recovery.Visibility = Visibility.Visible;
                }                
                //GUIDELINE: Hide 'Calibrate' tab in old meters
                this.viewModel.IsCalibrateTabVisible = false;

                // Makes HVM200s load in a zoomed-in state
                this.btnZoomIn.Visibility = Visibility.Hidden;
                // ZoomInClick enters the zoom-in branch only when zoomed is false, so the flag is
                // cleared first. It is then set to true even if ZoomInClick returned early because
                // the browser was not yet initialized, so the flag always says zoomed after
                // loading.
                this.zoomed = false;
                this.ZoomInClick();
                this.zoomed = true;
            }
            else if (this.viewModel.Is831C)
            {
                // 831C is handled like HVM here: no copy, save or zoom buttons, and it starts
                // zoomed in.
                this.btnCopy.Visibility = Visibility.Hidden;
                this.btnSave.Visibility = Visibility.Hidden;
                this.btnZoomIn.Visibility = Visibility.Hidden;                
                this.zoomed = false;
                this.ZoomInClick();
                this.zoomed = true;
            }

            // The file manager tabs, not the download progress panel, are shown after loading.
            this.DownloadStatusPanel.Visibility = Visibility.Hidden;
            this.ManagerMaintTabs.Visibility = Visibility.Visible;

            // Each resource key must resolve to a relative pack path string.
            // BitmapCacheOption.OnLoad reads the whole stream while the frame is created. The
            // thirteen images must be loaded before UpdateOpsButtonsImages runs, otherwise the
            // buttons receive null image sources.
            Stream iconStream = App.GetResourceStream(new Uri((String)FindResource("RunDisBtnImage"), UriKind.Relative)).Stream;
            this.RunDisableImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("RunOffBtnImage"), UriKind.Relative)).Stream;
            this.RunOffImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("RunOnBtnImage"), UriKind.Relative)).Stream;
            this.RunOnImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("RunPendingBtnImage"), UriKind.Relative)).Stream;
            this.RunPendingImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            iconStream = App.GetResourceStream(new Uri((String)FindResource("PauseDisBtnImage"), UriKind.Relative)).Stream;
            this.PauseDisableImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("PauseImage"), UriKind.Relative)).Stream;
            this.PauseOffImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("Pause_ActiveImage"), UriKind.Relative)).Stream;
            this.PauseOnImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            iconStream = App.GetResourceStream(new Uri((String)FindResource("StopDisBtnImage"), UriKind.Relative)).Stream;
            this.StopDisableImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("StopOffBtnImage"), UriKind.Relative)).Stream;
            this.StopOffImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("StopOnBtnImage"), UriKind.Relative)).Stream;
            this.StopOnImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            iconStream = App.GetResourceStream(new Uri((String)FindResource("StoreDisBtnImage"), UriKind.Relative)).Stream;
            this.StoreDisableImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("StoreImage"), UriKind.Relative)).Stream;
            this.StoreOffImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            iconStream = App.GetResourceStream(new Uri((String)FindResource("Store_ActiveImage"), UriKind.Relative)).Stream;
            this.StoreOnImage = BitmapFrame.Create(iconStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            // Fires once after 2000 ms (the period is Infinite) on a thread-pool thread.
            // InitializeSysProps posts the properties request back to the UI thread, and nothing
            // is requested once the view model is closing or gone.
            this.RefreshTimer = new Timer((obj) =>
            {
                if (viewModel != null)
                {
                    if (!this.viewModel.IsClosing)
                    {
                        this.InitializeSysProps();
                    }

                }
            }, null, 2000,Timeout.Infinite);

            this.myScreengrabberWebView.CleanupElement = this;
            // Gives the view model a reference to the screen grabber browser so it can act on the
            // page directly.
            this.viewModel.vmScreengrabberWebView = this.myScreengrabberWebView;

            this.myScreengrabberWebView.LoadingStateChanged += myScreengrabberWebView_LoadingStateChanged;
            // Keyboard shortcuts exist only for 831 and LxT meters. Ctrl+F zooms. Ctrl plus
            // numeric keypad keys mirror the meter keypad: 9 run, 7 stop, 5 enter, 8/2/4/6
            // up/down/left/right, 0 reset. Ctrl+Enter opens tools.
            if (viewModel.meterModel.Is831() || viewModel.meterModel.IsLxT())
            {
                this.InputBindings.Add(new KeyBinding(new DelegateCommand(() => ZoomInClick()), new KeyGesture(Key.F, ModifierKeys.Control)));
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterRunCommand()),
                    new KeyGesture(Key.NumPad9, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterStopCommand()),
                    new KeyGesture(Key.NumPad7, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterEnterCommand()),
                    new KeyGesture(Key.NumPad5, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterUpButtonCommand()),
                    new KeyGesture(Key.NumPad8, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterDownButtonCommand()),
                    new KeyGesture(Key.NumPad2, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterLeftButtonCommand()),
                    new KeyGesture(Key.NumPad4, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterRightButtonCommand()),
                    new KeyGesture(Key.NumPad6, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterToolsCommand()),
                    new KeyGesture(Key.Return, ModifierKeys.Control))
                );
                this.InputBindings.Add(new KeyBinding(
                    new DelegateCommand(() => viewModel.MeterResetButtonCommand()),
                    new KeyGesture(Key.NumPad0, ModifierKeys.Control))
                );
            }

            this.Cursor = System.Windows.Input.Cursors.Arrow;

            // At 120 or 144 DPI the calibration overlay moves 30 units up; at any other DPI, such
            // as 96, it stays put. Margin is a struct, so it is copied, changed and assigned back;
            // changing Margin.Top in place would not compile.
            int dpiX = DpiUtilities.DpiX;
            int newOffset = 0;
            switch (dpiX)
            {
                case 120:
                    newOffset = 30;
                    break;
                case 144:
                    newOffset = 30;
                    break;
                default:
                    break;
            }
            Thickness calPanelVert = this.CalOverlayPanel.Margin;
            calPanelVert.Top -= newOffset;
            this.CalOverlayPanel.Margin = calPanelVert;

            // Status polling resumes and the PC/meter clock difference is measured only for a tab
            // that is staying open.
            if ((this.viewModel != null) && (!this.viewModel.IsClosing))
            {
                this.viewModel.SuspendStatus = false;
                this.viewModel.GetPcAndMeterClockDelta();
            }
            // The checkbox values are written back to the shared options. A null IsChecked counts
            // as true for opening files and as false for xlsx export.
            LogFile.WriteLog("OnLoaded() Setting 'MainWindowViewModel.OpenFilesAfterDownload' from checkbox: " + OpenFilesAfterDownloadCheckbox.IsChecked);
            MainWindowViewModel.OpenFilesAfterDownload = OpenFilesAfterDownloadCheckbox.IsChecked ?? true;
            MainWindowViewModel.ExportFilesToXlsx = CreateXlsxFileCheckbox.IsChecked ?? false;

            this.RunButton.Focus();

            // Tells the connection-cancel dialog shown while connecting to close, now that the tab
            // is up.
            App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
            // A meter in AudCal mode opens with the AudCal tile maximized and the meter manager
            // tile minimized.
            if (viewModel?.IsAudCalMode == true)
            {
                MeterMgrTile.TileViewItemState = TileViewItemState.Minimized;
                AudCalTile.TileViewItemState = TileViewItemState.Maximized;
            }
        }

        /// <summary>
        /// Unsubscribes first so this handler runs only once. Dispose then checks IsDisposed before
        /// disposing the view model.
        /// </summary>
        private void ViewModel_Disposed(object sender, EventArgs e)
        {
            viewModel.Disposed -= ViewModel_Disposed;
            this.Dispose();
        }

        /// <summary>
        /// Runs only while CalibrationPending is true and clears that flag at once, so a repeated
        /// message does not start a second run. The meter manager browser is pointed at the simple
        /// ScreenGrabber page unless it is already there. If the browser is initialized, the
        /// current page is replaced by a blank one first. Port 443 selects https and any other port
        /// selects http.
        /// </summary>
        private void Begin831ACalibration(string calType)
        {
            bool calCheck = (calType == "CALCHK");
            if (viewModel != null && viewModel.CalibrationPending)
            {
                if (MeterManagerBrowser.Address == null || !MeterManagerBrowser.Address.Contains("ScreenGrabber.html"))
                {
                    if (MeterManagerBrowser.IsBrowserInitialized)
                    {
                        MeterManagerBrowser.LoadHtml("<html><body></body></html>", "http://localhost");
                    }
                    MeterManagerBrowser.Address = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/ScreenGrabber.html?g4=true&simple=1";
                }
                viewModel.CalibrationPending = false;
                CalibratorPanel.Visibility = Visibility.Collapsed;
                // The overlay covers the tab while calibrating. SleepWithPump(50) lets pending UI
                // work run before the dock is shown at its new height.
                Overlay.Visibility = Visibility.Visible; // Block the UI while the calibration runs
                MeterManagerBrowserDock.Height = 245;
                MessagePump.SleepWithPump(50);
                MeterManagerBrowserDock.Visibility = Visibility.Visible;
                // CalibrateMeter blocks, so it runs on a task. The overlay, dock and calibrator
                // panel are switched back on the UI thread through Dispatcher.Invoke once it
                // returns.
                Task t = new Task(() =>
                {
                    viewModel?.CalibrateMeter(calCheck);
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        MeterManagerBrowserDock.Visibility = Visibility.Hidden;
                        Overlay.Visibility = Visibility.Collapsed; // Unblock the UI
                        CalibratorPanel.Visibility = Visibility.Visible;
                    });
                });
                t.Start();
            }
        }

        /// <summary>
        /// Only console lines starting with "g4:" are handled. The prefix is removed and the rest
        /// is parsed as JSON, which throws if the text is not a valid JSON object.
        /// </summary>
        private void AudioStreaming_ConsoleMessage(object sender, ConsoleMessageEventArgs e)
        {
            if (e.Message.StartsWith("g4:"))
            {
                string msg = e.Message.Remove(0, "g4:".Length);
                JObject jsonObj = JObject.Parse(msg);
                string value = (string)jsonObj["event"];
            }
        }

        private void OnUnLoaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion

        #region Methods that facilitate Exploration
        /// <summary>
        /// Queues the refresh at Normal priority and returns before it runs. A null viewModel at
        /// that time skips it.
        /// </summary>
        public void InitializeFileList()
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    viewModel?.RefreshDataFileList();
                })
            );
        }

        /// <summary>
        /// Called from the timer thread. The try only covers queuing the work; an exception inside
        /// GetMeterProperties happens later on the dispatcher and is not caught here.
        /// </summary>
        public void InitializeSysProps()
        {
            try
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => viewModel?.GetMeterProperties())
                );
            }
            catch (Exception e)
            {
                LogFile.WriteLog("Error: GetMeterProperties - " + e.Message);
            }
        }
        #endregion
        #region ButtonClicks
        /// <summary>
        /// Only while the data manager buttons are enabled. The current state is copied into a
        /// local variable, run through UpdateOpsButtonsStates with Run pressed, and written back.
        /// From Stop this gives Run, or the pending look if the view model is in RunPending.
        /// </summary>
        private void ButtonClick_Run(object sender, RoutedEventArgs e)
        {
            if (viewModel.EnableDataMgrButtons)
            {
                viewModel.MeterRunCommand();
                viewModel.PopulateStatus(StatusType.Fast);
                StateButtons fakeMeterState = viewModel.meterOperationState;
                this.UpdateOpsButtonsStates(StateButtons.Run, ref fakeMeterState);
                viewModel.meterOperationState = fakeMeterState;
            }
        }
        /// <summary>
        /// Has no EnableDataMgrButtons check. From Run the state becomes Pause. From Stop or Pause,
        /// pressing Pause has no branch in UpdateOpsButtonsStates, so the state and images stay as
        /// they were.
        /// </summary>
        private void ButtonClick_Pause(object sender, RoutedEventArgs e)
        {
            viewModel.MeterPauseCommand();
            viewModel.PopulateStatus(StatusType.Fast);
            StateButtons fakeMeterState = viewModel.meterOperationState;
            this.UpdateOpsButtonsStates(StateButtons.Pause, ref fakeMeterState);
            viewModel.meterOperationState = fakeMeterState;
        }
        /// <summary>
        /// After the stop command, the meter's TAG_AUTO_STORE property decides what follows. 2
        /// stores at once, except on 831C. 1 asks the user. Any other value, or no value, goes
        /// straight to the stopped buttons.
        /// </summary>
        private void ButtonClick_Stop(object sender, RoutedEventArgs e)
        {
            if (viewModel.EnableDataMgrButtons)
            {
                viewModel.MeterStopCommand();
                viewModel.PopulateStatus(StatusType.Fast);
                JObject jProps = null;
                int useStore = 0;
                StateButtons fakeMeterState = viewModel.meterOperationState;
                if (viewModel.meterModel.jSystemProperties != null && viewModel.meterModel.jSystemProperties["TAG_AUTO_STORE"] != null)
                {
                    // Must not read props from saved instrument mode, but rather current
                    jProps = viewModel.meterModel.jSystemProperties;
                    // errorWhenNoMatch false returns null rather than throwing, but the key was
                    // already checked above, so the cast sees a value.
                    useStore = (int)jProps.SelectToken("TAG_AUTO_STORE", errorWhenNoMatch: false);
                }
                // An 831C with auto-store 2 fails this test and the next one (2 is not 1), so it
                // ends in the final else and simply shows the stopped state.
                if (jProps != null && useStore == 2 && !viewModel.meterModel.Is831C())
                {
                    ButtonClick_Store(sender, e);
                }
                else if (jProps != null && useStore == 1)
                {
                    if (MsgBox.Show(Lang.Get("GIDS_SAVE_FILE"), Lang.Get("GIDS_SAVE"), MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
                    {
                        ButtonClick_Store(sender, e);
                    }
                    else
                    {
                        // The user declined to store. An 831A sends the no-enter command, reports
                        // a failure, and shows stopped buttons. An 831C posts the acknowledgement
                        // command with the id and code shown and leaves the buttons to the next
                        // status update.
                        if (viewModel.Is831A)
                        {
                            if (!viewModel.MeterNoEnterCommand())
                            {
                                MsgBox.Show(Lang.Get("GIDS_FAILED_TO_SAVE"), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                            }
                            this.UpdateOpsButtonsStates(StateButtons.Stop, ref fakeMeterState);
                            viewModel.meterOperationState = fakeMeterState;
                        }
                        else if (this.viewModel.Is831C)
                        {
                            JObject ownIt = null;
                            this.viewModel.meterModel.PostCommandToHLD("/sdk?func=acknotif&id=" + 23U + "&code=" + 8U, "Success", out ownIt);
                        }
                    }
                }
                else
                {
                    this.UpdateOpsButtonsStates(StateButtons.Stop, ref fakeMeterState);
                    viewModel.meterOperationState = fakeMeterState;
                }
            }
        }
        /// <summary>
        /// Status polling is suspended so a poll cannot overwrite the Store state while the meter
        /// stores. The buttons show storing at once, and the file list is marked for a later
        /// refresh.
        /// </summary>
        private void ButtonClick_Store(object sender, RoutedEventArgs e)
        {
            StateButtons fakeMeterState = viewModel.meterOperationState;
            viewModel.SuspendStatus = true;


            viewModel.UpdateMeterState(StateButtons.Store);
            this.UpdateOpsButtonsStates(StateButtons.Store, ref fakeMeterState);
            viewModel.meterOperationState = fakeMeterState;

            viewModel.RefreshFileListPending = true;

            // The continuation runs after MeterStoreCommand's task completes. It marks data as
            // stored and sets the state to Stop. The button redraw is posted to the dispatcher,
            // while the view-model fields are set directly on the continuation's thread.
            TaskUtility.Catch(
                TaskUtility.Then(
                    viewModel.MeterStoreCommand(),
                    () =>
                    {
                        viewModel.runFlags_dataStored = true;
                        fakeMeterState = StateButtons.Stop;
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.UpdateOpsButtonsStates(StateButtons.Stop, ref fakeMeterState);
                        }));

                        viewModel.meterOperationState = fakeMeterState;
                        viewModel.SuspendStatus = true;

                        // Disable 'Auto Refresh'
                        viewModel.RefreshDataFileList();
                        // Restore 'Auto Refresh'
                        viewModel.SuspendStatus = false;
                        // After a successful store, an 831C receives the acknowledgement command
                        // with the id and code shown; this code differs from the one sent when the
                        // user declines to store.
                        if (viewModel.Is831C)
                        {
                            JObject ownIt = null;
                            viewModel.meterModel.PostCommandToHLD("/sdk?func=acknotif&id=" + 23U + "&code=" + 4U, "Success", out ownIt);
                        }
                    })
                );
        }
        /// <summary>
        /// Ignored while a delete is in progress. The finally block puts the cursor back even if
        /// the refresh throws. The select button label returns to "select all" because the
        /// selection is gone.
        /// </summary>
        private void ButtonClick_RefreshDataFileList(object sender, RoutedEventArgs e)
        {
            if (deleteFilesInProgress == false)
            {
                try
                {
                    this.Cursor = System.Windows.Input.Cursors.Wait;
                    viewModel.RefreshDataFileList();
                    DataFileList.SelectedItem = 0;
                    SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;
                }
                finally
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }
        private void ButtonClick_SelectDeselectAllFiles(object sender, RoutedEventArgs e)
        {
            this.SelectDeselectFiles();
        }
        /// <summary>
        /// The button label is the toggle state. A label equal to GIDS_SELECT_ALL selects every
        /// item in both the view model and the list; any other label clears both. Adding items
        /// raises DataFileList_SelectionChanged, which switches the label to "deselect all".
        /// </summary>
        private void SelectDeselectFiles()
        {
            if (SelectButton.Content.ToString() == BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL)
            {
                viewModel.SelectAllFiles();
                for (int i = 0; i < DataFileList.Items.Count; i++)
                {
                    DataFileList.SelectedItems.Add(DataFileList.Items[i]);
                }
            }
            else
            {
                viewModel.DeselectAllFiles();
                DataFileList.SelectedItems.Clear();
            }
            DataFileList.Focus();
        }
        /// <summary>
        /// Downloads only when GetGeneralInformation returns true, which happens when the dialog is
        /// accepted, skipped or turned off.
        /// </summary>
        private void ButtonClick_DownloadFiles(object sender, RoutedEventArgs e)
        {
            if (this.GetGeneralInformation())
            {
                DownloadFiles();

                // Reset the button label
                SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;
            }
        }
        private void DataFileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.GetGeneralInformation())
            {
                DownloadFiles();
            }
        }

        /// <summary>
        /// Fills FileGeneralInfo for the download and returns whether it should go ahead. With the
        /// checkbox off, the text fields are cleared and the result is true. With it on, the
        /// dialog's OK/Cancel decides the result. Firmware is always recorded as "Unknown".
        /// </summary>
        private bool GetGeneralInformation()
        {
            bool showInfoDialog = true;
            this.viewModel.FileGeneralInfo.Model = this.viewModel.ModelNumber;
            this.viewModel.FileGeneralInfo.SerialNumber = this.viewModel.SerialNumber;

            // FirmwareVersion is not handled at this time since we currently have no way to retrieve it
            this.viewModel.FileGeneralInfo.FirmwareVersion = "Unknown";

            bool dialogChoice = true;

            if (this.AddGeneralInfoCheckbox != null && this.AddGeneralInfoCheckbox.IsChecked == true)
            {
                // Display the General Information dialog
                DownloadInfoDialog generalInfoDialog = null;

                string units = HvmUnits.dB.ToString();

                // For HVM200 meters, ask the meter for the display units of the first selected file before the dialog opens
                if (this.viewModel.IsHVM200 || this.viewModel.IsHVM100)
                {
                    if (this.viewModel.IsHVM200 )
                    {
                        DataFileInfo selectedFile = null;
                        try
                        {
                            // First throws when no selected non-raw file exists. The empty catch
                            // turns that into a null selectedFile, which skips the dialog below.
                            selectedFile = this.viewModel.MeasDataFileList.First(file => file.IsSelected == true && file.Extension != "raw");
                        }
                        catch
                        {
                        }
                        if (selectedFile != null)
                        {
                            JObject jProperties;
                            // The query's success is stored in dialogChoice. If it fails, units
                            // stay dB and the dialog still opens, because showInfoDialog remains
                            // true; the dialog's result then replaces dialogChoice.
                            dialogChoice = this.viewModel.meterModel.PostCommandToHLD(this.viewModel.meterModel.IpAddress, this.viewModel.meterModel.DownloadPort, "/sdk?func=getDataFileSummary&filename=" + (selectedFile.FileName + "." + selectedFile.Extension), "MeasurementProperties", out jProperties);
                            if (dialogChoice == true)
                            {
                                try
                                {                                                        
                                    // Display unit codes 0–4 map to the units listed, and any
                                    // other code gives dB. For example, a summary with
                                    // TAG_DISPLAY_UNIT_31 = 2 opens the dialog in ft/s².
                                    switch ((int)jProperties["MeasurementProperties"]["MeasProperties"]["TAG_DISPLAY_UNIT_31"])
                                    {
                                        case 0: units = "m/s²"; break;
                                        case 1: units = "cm/s²"; break;
                                        case 2: units = "ft/s²"; break;
                                        case 3: units = "in/s²"; break;
                                        case 4: units = "g"; break;
                                        default: units = "dB"; break;
                                    }
                                }
                                catch (Exception)
                                {
                                    // A missing key or a value that is not an integer falls back
                                    // to m/s², not dB.
                                    units = "m/s²";
                                }
                            }
                        }
                        else
                        {
                            // No suitable selected file: no dialog, dialogChoice stays true, and
                            // FileGeneralInfo keeps the user fields from the previous download.
                            showInfoDialog = false;
                        }
                    }
                }
                if (showInfoDialog)
                {                                        
                    generalInfoDialog = new DownloadInfoDialog(units, false);
                    // A null ShowDialog result counts as cancel, so nothing is downloaded.
                    dialogChoice = generalInfoDialog.ShowDialog() ?? false;
                    if (dialogChoice == true)
                    {
                        this.viewModel.FileGeneralInfo.User = generalInfoDialog.UserString;
                        this.viewModel.FileGeneralInfo.Location = generalInfoDialog.LocationString;
                        this.viewModel.FileGeneralInfo.JobDescription = generalInfoDialog.JobString;
                        this.viewModel.FileGeneralInfo.Note = generalInfoDialog.NoteString;
                        this.viewModel.FileGeneralInfo.DisplayLimitLine = generalInfoDialog.DisplayLimitLine;
                        this.viewModel.FileGeneralInfo.LimitLineValue = generalInfoDialog.LimitLineValue;
                    }
                }
            }
            else
            {
                this.viewModel.FileGeneralInfo.User = String.Empty;
                this.viewModel.FileGeneralInfo.Location = String.Empty;
                this.viewModel.FileGeneralInfo.JobDescription = String.Empty;
                this.viewModel.FileGeneralInfo.Note = String.Empty;
                this.viewModel.FileGeneralInfo.DisplayLimitLine = false;
                this.viewModel.FileGeneralInfo.LimitLineValue = 0;
            }
            return dialogChoice;
        }
        /// <summary>
        /// Does nothing when no file is selected. The order matters: the status panel must be
        /// visible before UpdateOpsButtons is called, because that method's queued part checks the
        /// panel's visibility and EnableDataMgrButtons to lock the mode buttons and grey out the
        /// operation buttons.
        /// </summary>
        private void DownloadFiles()
        {
            // Check if at least one file is selected for download
            if (viewModel.MeasDataFileList.Any(file => file.IsSelected == true))
            {
                viewModel.DownloadingFile = true;
                App.Messenger.NotifyColleagues("Currently Downloading", viewModel.Header);
                // Disable suspend the status timer during downloading
                viewModel.SuspendStatus = true;

                this.viewModel.EnableDataMgrButtons = false;
                this.ManagerMaintTabs.Visibility = System.Windows.Visibility.Hidden;
                this.DownloadStatusPanel.Visibility = System.Windows.Visibility.Visible;
                this.UpdateOpsButtons();
                // Support for pressing cancel during file uploads
                this.tokenSource.Dispose();
                this.tokenSource = new CancellationTokenSource();
                CancellationToken cancelToken = this.tokenSource.Token;

                // Disable pre-load of animated progress bar so that it is not already partly way through when it is displayed.
                double saveSpeed = this.AllFilesIndicator.Speed; // Save the speed
                this.AllFilesIndicator.Speed = 0.01;
                viewModel.ProgressAllFiles = 0;
                this.AllFilesIndicator.Speed = saveSpeed; // Restore the speed

                // DownloadFiles runs on a pool thread with the new token. Its bool result goes to
                // CloseUpProgressBars, which switches back to the UI thread before changing any
                // control.
                Task.Factory.StartNew<bool>(() => this.viewModel.DownloadFiles(cancelToken), cancelToken)
                    .ContinueWith(antecendent =>
                    {
                        this.CloseUpProgressBars(antecendent.Result);
                    });
            }
        }

        /// <summary>
        /// Lets code off the UI thread restore the panels through the dispatcher.
        /// </summary>
        private void CloseUpProgressBars(bool success)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                    SwitchBackToDataManager(success);
                })
            );
        }

        /// <summary>
        /// Undoes DownloadFiles' UI changes on the UI thread. It also resumes status polling,
        /// clears the file selection in both the view model and the list, and re-enables the
        /// buttons. If the tab was disposed during the download, viewModel is null and nothing is
        /// changed.
        /// </summary>
        private void SwitchBackToDataManager(bool success)
        {
            if (this.viewModel != null)
            {
                this.DownloadStatusPanel.Visibility = System.Windows.Visibility.Hidden;
                this.ManagerMaintTabs.Visibility = System.Windows.Visibility.Visible;
                viewModel.DownloadingFile = false;
                App.Messenger.NotifyColleagues("Currently Downloading", viewModel.Header);
                // Disable suspend the status timer during downloading
                viewModel.SuspendStatus = false;

                viewModel.DeselectAllFiles();
                DataFileList.SelectedItems.Clear();
                SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;

                viewModel.EnableDataMgrButtons = true;
            }
        }
        private void ButtonClick_DeleteFiles(object sender, RoutedEventArgs e)
        {
            DeleteSelectedFiles();
        }
        /// <summary>
        /// Proceeds when at least one file is selected, or for an HVM100 even with none selected.
        /// The delete starts from a dispatcher callback. Its continuation posts the UI reset and
        /// clears deleteFilesInProgress on the continuation's own thread.
        /// </summary>
        private void DeleteSelectedFiles()
        {
            if (viewModel.MeasDataFileList.Where(file => file.IsSelected == true).Count() > 0 || this.viewModel.ModelNumber == "HVM100")
            {
                deleteFilesInProgress = true;
                this.Cursor = System.Windows.Input.Cursors.Wait;
                System.Windows.Application.Current.Dispatcher.BeginInvoke(
                    (Action)(() =>
                    {
                   TaskUtility
                       .Then(
                           viewModel.DeleteFiles(),
                           result =>
                           {
                               System.Windows.Application.Current.Dispatcher
                                   .BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                new Action(() =>
                                                {
                                                    SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;
                                                    // The selection is cleared only when at least one
                                                    // file was deleted. If every delete failed, the
                                                    // user's selection is kept.
                                                    if (result.AnySuccess)
                                                    {
                                                        viewModel.DeselectAllFiles();
                                                        DataFileList.SelectedItems.Clear();
                                                    }
                                                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                                                    RefreshButton.Focus();
                                                })
                                  );
                               this.deleteFilesInProgress = false;
                           }
                       );
                    }));
                // Reset the button label
                SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;
            }
        }
        #endregion
        /// <summary>
        /// Rebuilds the operation buttons from viewModel.meterOperationState by choosing a (state,
        /// press) pair whose transition in UpdateOpsButtonsStates lands on that state. For example,
        /// Stop becomes (Run, Stop), which calls EnterStoppedState; Store becomes (Stop, Store),
        /// which calls EnterStoringState. It then enables the instrument mode buttons. Both steps
        /// are queued on the dispatcher, so it can be called from any thread.
        /// </summary>
        private void UpdateOpsButtons()
        {
            StateButtons fakeMeterState = StateButtons.Run;
            StateButtons fakeButtonPress = StateButtons.Stop;
            MeterViewModel vm = this.viewModel;
            if (vm == null)
            {
                return;
            }
            try
            {
                switch (vm.meterOperationState)
                {
                    case StateButtons.Stop:
                        fakeMeterState = StateButtons.Run;
                        fakeButtonPress = StateButtons.Stop;
                        break;
                    case StateButtons.Pause: // Job is Paused
                        fakeMeterState = StateButtons.Run;
                        fakeButtonPress = StateButtons.Pause;
                        break;
                    case StateButtons.Store: // Job is stored to be returned to the Stop state on buttonClick based on current state
                        fakeMeterState = StateButtons.Stop;
                        fakeButtonPress = StateButtons.Store;
                        break;
                    case StateButtons.Run: // Job is Running
                        fakeMeterState = StateButtons.Stop;
                        fakeButtonPress = StateButtons.Run;
                        break;
                    // Calibrating feeds its own state, and UpdateOpsButtonsStates ignores the
                    // press for it and always calls EnterCalibratingState.
                    case StateButtons.Calibrating: //So far only Autocal for 831A has this state
                        fakeMeterState = StateButtons.Calibrating;
                        fakeButtonPress = StateButtons.Stop;
                        break;
                    // RunPending maps to (Stop, Run). Because the view model still holds
                    // RunPending, the Stop branch picks EnterRunPendingState and shows the pending
                    // Run image.
                    case StateButtons.RunPending: // If a user started and stopped a job in less time than we could tell the meter what to do, then make nex Run button press pending...
                        fakeMeterState = StateButtons.Stop;
                        fakeButtonPress = StateButtons.Run;
                        break;
                }
            }
            catch (Exception ex)
            {
                     LogFile.WriteLog(string.Format("UpdateOpsButtons() [first part] threw exception: {0}", ex.Message));
            }

            if (System.Windows.Application.Current != null)
            {
                System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => {
                    try
                    {
                        this.UpdateOpsButtonsStates(fakeButtonPress, ref fakeMeterState);
                    }
                    catch (Exception ex2)
                    {
                        LogFile.WriteLog(string.Format("UpdateOpsButtons() [second part] threw exception: {0}", ex2.Message));
                    }
                }));
            }

            // All eight mode buttons start disabled and are enabled only below. While streaming,
            // downloading or locked, they all stay disabled and show the "locked" tooltip.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => {
                try
                {
                    bool bFftOk = true;
                    bool bRaOk = true;
                    bool bAudCalOk = true;

                    SlmButton.IsEnabled = false;
                    FftButton.IsEnabled = false;
                    RaButton.IsEnabled = false;
                    AudCalButton.IsEnabled = false;
                    NormSlmButton.IsEnabled = false;
                    NormFftButton.IsEnabled = false;
                    NormRaButton.IsEnabled = false;
                    NormAudCalButton.IsEnabled = false;

                    if (viewModel != null)
                    {
                        if (viewModel.IsAudioStreamingActive || this.DownloadStatusPanel.Visibility == Visibility.Visible || viewModel.lockMode != LockMode.Unlocked)
                        {
                            viewModel.SlmModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANT_CHANGE_MODE_WHEN_LOCKED;
                            viewModel.FftModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANT_CHANGE_MODE_WHEN_LOCKED;
                            viewModel.AudCalModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANT_CHANGE_MODE_WHEN_LOCKED;
                            viewModel.Rt60ModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANT_CHANGE_MODE_WHEN_LOCKED;
                        }
                        else
                        {
                            viewModel.SlmModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_BUTTONS_TOOLTIP;
                            viewModel.FftModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_BUTTONS_TOOLTIP;
                            viewModel.AudCalModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_BUTTONS_TOOLTIP;
                            viewModel.Rt60ModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_BUTTONS_TOOLTIP;
                            // Requests the system properties synchronously if none are cached yet,
                            // since the option checks below need them.
                            if (viewModel.meterModel.jSystemProperties == null)
                            {
                                viewModel.meterModel.GetSystemProperties(false);
                            }
                            if (viewModel.meterModel.jSystemProperties != null)
                            {
                                // A mode is available only when its bit is set in both
                                // TAG_OPTION_FLAGS and TAG_MASK_OPTION. If the flag has 0x100000
                                // set but the mask does not, bFftOk is false and the FFT tooltip
                                // says the mode is not available.
                                uint optionFlags = (uint)viewModel.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & 0x100000U;
                                uint maskOption = (uint)viewModel.meterModel.jSystemProperties["TAG_MASK_OPTION"] & 0x100000U;
                                bFftOk = (optionFlags > 0 && maskOption > 0) ? true : false;

                                if (!bFftOk)
                                {
                                    viewModel.FftModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_NOT_AVAILABLE;
                                }

                                optionFlags = (uint)viewModel.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & 0x80000U;
                                maskOption = (uint)viewModel.meterModel.jSystemProperties["TAG_MASK_OPTION"] & 0x80000U;
                                bRaOk = (optionFlags > 0 && maskOption > 0) ? true : false;

                                if (!bRaOk)
                                {
                                    viewModel.Rt60ModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_NOT_AVAILABLE;
                                }

                                optionFlags = (uint)viewModel.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & 0x4000000U;
                                maskOption = (uint)viewModel.meterModel.jSystemProperties["TAG_MASK_OPTION"] & 0x4000000U;
                                // AudCal also requires an 831C, whatever the option bits say.
                                bAudCalOk = (viewModel.Is831C && optionFlags > 0 && maskOption != 0) ? true : false;

                                if (!bAudCalOk)
                                {
                                    viewModel.AudCalModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_NOT_AVAILABLE;
                                }

                            }

                            // The current mode's own button stays disabled with the "already set"
                            // tooltip. Each other mode is enabled when its option check passed and
                            // no audio is streaming. For example, in level mode with bFftOk true,
                            // bRaOk false and no streaming, FFT is enabled and RA stays disabled.
                            switch (vm.GetInstrumentMode())
                            {
                                case InstrumentMode.INSTRUMENT_LEVEL:
                                    viewModel.SlmModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_ALREADY_SET;
                                    if (bFftOk)
                                    {
                                        this.FftButton.IsEnabled = !(this.viewModel.meterModel.StreamingAudio);
                                        this.NormFftButton.IsEnabled = FftButton.IsEnabled;
                                    }
                                    if (bRaOk)
                                    {
                                        this.RaButton.IsEnabled = !(this.viewModel.meterModel.StreamingAudio);
                                        this.NormRaButton.IsEnabled = this.RaButton.IsEnabled;
                                    }

                                    if (bAudCalOk)
                                    {
                                        this.AudCalButton.IsEnabled = !(this.viewModel.meterModel.StreamingAudio);
                                        this.NormAudCalButton.IsEnabled = this.AudCalButton.IsEnabled;
                                    }

                                    break;
                                case InstrumentMode.INSTRUMENT_SPECTRUM:
                                    SlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    NormSlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    viewModel.FftModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_ALREADY_SET;
                                    if (bRaOk)
                                    {
                                        RaButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormRaButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    }
                                    if (bAudCalOk)
                                    {
                                        AudCalButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormAudCalButton.IsEnabled = AudCalButton.IsEnabled;
                                    }
                                    break;
                                case InstrumentMode.INSTRUMENT_RT60:
                                    SlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    NormSlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    viewModel.Rt60ModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_ALREADY_SET;
                                    if (bFftOk)
                                    {
                                        FftButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormFftButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    }
                                    if (bAudCalOk)
                                    {
                                        AudCalButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormAudCalButton.IsEnabled = AudCalButton.IsEnabled;
                                    }
                                    break;
                                // In VIB_MON mode the AudCal tooltip gets "already set", and the
                                // SLM, RA and FFT buttons follow the same rules as in the other
                                // modes.
                                case InstrumentMode.VIB_MON:
                                    SlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    NormSlmButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    viewModel.AudCalModeButtonTooltip = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MODE_ALREADY_SET;
                                    if (bRaOk)
                                    {
                                        RaButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormRaButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    }
                                    if (bFftOk)
                                    {
                                        FftButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                        NormFftButton.IsEnabled = !(viewModel.meterModel.StreamingAudio);
                                    }
                                    break;
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    LogFile.WriteLog(string.Format("UpdateOpsButtons() [third part] threw exception: {0}", ex.Message));
                }
            }));
        }

        /// <summary>
        /// Transition table for the operation buttons. From Stop: Run gives run (or run pending),
        /// Stop gives stopped, Store gives storing. From Pause: Stop or Run. From Run: Stop or
        /// Pause. Calibrating always gives calibrating. Any other pair, and every press while in
        /// Store or RunPending, changes neither the images nor meterState. Callers copy the new
        /// meterState back into the view model.
        /// </summary>
        private void UpdateOpsButtonsStates(StateButtons buttonPressed, ref StateButtons meterState)
        {

            switch (meterState)
            {
                case StateButtons.Stop: // push Run
                    if (buttonPressed == StateButtons.Run)
                    {
                        if (viewModel != null && viewModel.meterOperationState == StateButtons.RunPending)
                        {
                            this.EnterRunPendingState(ref meterState);
                        }
                        else
                        {
                            this.EnterRunState(ref meterState);
                        }
                    }
                    else if (buttonPressed == StateButtons.Stop)
                    {
                        this.EnterStoppedState(ref meterState);
                    }
                    else if (buttonPressed == StateButtons.Store)
                    {
                        this.EnterStoringState(ref meterState);
                    }
                    break;
                case StateButtons.Pause: // push Stop or Run
                    if (buttonPressed == StateButtons.Stop)
                    {
                        this.EnterStoppedState(ref meterState);
                    }
                    else if (buttonPressed == StateButtons.Run)
                    {
                        this.EnterRunState(ref meterState);
                    }
                    break;
                case StateButtons.Run: // push Stop or Pause
                    if (buttonPressed == StateButtons.Stop)
                    {
                        this.EnterStoppedState(ref meterState);
                    }
                    else if (buttonPressed == StateButtons.Pause)
                    {
                        this.EnterPausedState(ref meterState);
                    }
                    break;
                case StateButtons.Calibrating:
                    this.EnterCalibratingState(ref meterState);
                    break;
                case StateButtons.Store:
                case StateButtons.RunPending:
                default:
                    break;
            }
        }

        #region EnterButtonStates
        /// <summary>
        /// Each Enter*State method picks one look for the four buttons, draws it, and sets
        /// meterState. Storing disables Run, Pause and Stop and shows Store as active.
        /// </summary>
        private void EnterStoringState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.active;

            this.UpdateOpsButtonsImages(run, pause, stop, store);
            meterState = StateButtons.Store;
        }
        private void EnterRunState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.active;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.enabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.enabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.disabled;

            this.UpdateOpsButtonsImages(run, pause, stop, store);
            meterState = StateButtons.Run;
        }

        /// <summary>
        /// Run pending shows Run as active with the pending image and disables everything else, but
        /// reports Run as the new state, not RunPending.
        /// </summary>
        private void EnterRunPendingState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.active;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.disabled;

            this.UpdateOpsButtonsImages(run, pause, stop, store);
            meterState = StateButtons.Run;
        }

        private void EnterPausedState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.enabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.active;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.enabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.disabled;

            this.UpdateOpsButtonsImages(run, pause, stop, store);
            meterState = StateButtons.Pause;
        }

        /// <summary>
        /// After a stop, Store is enabled only if the view model reports unsaved data. Without a
        /// view model it stays disabled.
        /// </summary>
        private void EnterStoppedState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.enabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.active;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.disabled;
            if (viewModel != null)
            {
                store = viewModel.CheckForUnsavedData() ? ButtonStates.enabled : ButtonStates.disabled;
            }

            this.UpdateOpsButtonsImages(run, pause, stop, store);
            meterState = StateButtons.Stop;
        }

        /// <summary>
        /// During calibration only Stop shows as active. Since active buttons are not clickable, no
        /// operation button can be pressed.
        /// </summary>
        private void EnterCalibratingState(ref StateButtons meterState)
        {
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause = ButtonStates.disabled;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop = ButtonStates.active;
            BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store = ButtonStates.disabled;

            this.UpdateOpsButtonsImages(run, pause, stop, store);

            meterState = StateButtons.Calibrating;
        }

        #endregion
        /// <summary>
        /// Only enabled makes a button clickable. Active shows the "on" image but leaves the button
        /// disabled. Hover and any other value get the "off" image.
        /// </summary>
        public enum ButtonStates { disabled = 0, enabled = 1, active = 2, hover = 3 };
        /// <summary>
        /// Every operation button has three copies (main, Normal and Min layouts), and all three
        /// get the same IsEnabled and image. When the data manager buttons are disabled, for
        /// example during a download, all four buttons are forced to disabled whatever was asked
        /// for. This must run on the UI thread.
        /// </summary>
        private void UpdateOpsButtonsImages(BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates run, BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates pause, BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates stop, BrireTo.SelmeVex.G4.Views.MeterView.ButtonStates store)
        {
            if (viewModel != null)
            {
                if (!viewModel.EnableDataMgrButtons)
                {
                    run = ButtonStates.disabled;
                    pause = ButtonStates.disabled;
                    stop = ButtonStates.disabled;
                    store = ButtonStates.disabled;

                }
            }
            // Run state example: run is active (disabled, "on" image), pause and stop are enabled
            // (clickable, "off" images), store is disabled.
            this.RunButton.IsEnabled = (ButtonStates.enabled == run);
            this.NormalRunButton.IsEnabled = this.RunButton.IsEnabled;
            this.MinRunButton.IsEnabled = this.RunButton.IsEnabled;
            ImageSource caller = null;
            switch (run)
            {
                case ButtonStates.disabled: caller = this.RunDisableImage; break;
                case ButtonStates.active:
                    // The active Run image depends on the view model's state, not on the state
                    // being entered, so EnterRunPendingState gets the pending image while the view
                    // model still holds RunPending.
                    if (viewModel != null && viewModel.meterOperationState == StateButtons.RunPending)
                    {
                        caller = this.RunPendingImage;
                    }
                    else
                    {
                        caller = this.RunOnImage;
                    }
                    break;
                case ButtonStates.enabled: caller = this.RunOffImage; break;
                default: caller = this.RunOffImage; break;
            }
            this.RunButtonImage.Source = caller;
            this.NormalRunButtonImage.Source = caller;
            this.MinRunButtonImage.Source = caller;
            this.PauseButton.IsEnabled = (ButtonStates.enabled == pause);
            this.NormalPauseButton.IsEnabled = this.PauseButton.IsEnabled;
            this.MinPauseButton.IsEnabled = this.PauseButton.IsEnabled;
            switch (pause)
            {
                case ButtonStates.disabled: caller = this.PauseDisableImage; break;
                case ButtonStates.active: caller = this.PauseOnImage; break;
                case ButtonStates.enabled: caller = this.PauseOffImage; break;
                default: caller = this.PauseOffImage; break;
            }
            this.PauseButtonImage.Source = caller;
            this.NormalPauseButtonImage.Source = caller;
            this.MinPauseButtonImage.Source = caller;

            this.StopButton.IsEnabled = (ButtonStates.enabled == stop);
            this.NormalStopButton.IsEnabled = this.StopButton.IsEnabled;
            this.MinStopButton.IsEnabled = this.StopButton.IsEnabled;
            switch (stop)
            {
                case ButtonStates.disabled: caller = this.StopDisableImage; break;
                case ButtonStates.active: caller = this.StopOnImage; break;
                case ButtonStates.enabled: caller = this.StopOffImage; break;
                default: caller = this.StopOffImage; break;
            }
            this.StopButtonImage.Source = caller;
            this.NormalStopButtonImage.Source = caller;
            this.MinStopButtonImage.Source = caller;


            this.StoreButton.IsEnabled = (ButtonStates.enabled == store);
            this.NormalStoreButton.IsEnabled = this.StoreButton.IsEnabled;
            this.MinStoreButton.IsEnabled = this.StoreButton.IsEnabled;
            switch (store)
            {
                case ButtonStates.disabled: caller = this.StoreDisableImage; break;    
                case ButtonStates.active: caller = this.StoreOnImage; break;
                case ButtonStates.enabled: caller = this.StoreOffImage; break;
                default: caller = this.StoreOffImage; break;
            }
            this.StoreButtonImage.Source = caller;
            this.NormalStoreButtonImage.Source = caller;
            this.MinStoreButtonImage.Source = caller;
        }
        /// <summary>
        /// Filled from resources in OnLoaded and null before that.
        /// </summary>
        public ImageSource RunDisableImage { get; set; }
        public ImageSource RunOffImage { get; set; }
        public ImageSource RunOnImage { get; set; }
        public ImageSource RunPendingImage { get; set; }

        public ImageSource PauseDisableImage { get; set; }
        public ImageSource PauseOffImage { get; set; }
        public ImageSource PauseOnImage { get; set; }

        public ImageSource StopDisableImage { get; set; }
        public ImageSource StopOffImage { get; set; }
        public ImageSource StopOnImage { get; set; }

        public ImageSource StoreDisableImage { get; set; }
        public ImageSource StoreOffImage { get; set; }
        public ImageSource StoreOnImage { get; set; }
        #region ScreenGrabber
        /// <summary>
        /// The message text is captured before dispatching, with null turned into an empty string.
        /// On the UI thread it checks that the view model and browser still exist. A message
        /// starting with the ValidateCloud prefix goes to ValidateCloud without the prefix. A
        /// message containing AddWifi, SendProperty or SendTestEmail anywhere goes whole to
        /// InterposeEncryption. Any other message is ignored. Both calls run on pool threads and
        /// answer by running script in the captured browser.
        /// </summary>
        public void ScreengrabberConsoleMessageHandler(object sender, ConsoleMessageEventArgs e)
        {
            string message = e.Message ?? string.Empty;
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                // The meter's settings page hands G4, on the console, what must be encoded or set
                // up on the PC before it reaches the meter; G4 answers with a script for the page.
                ChromiumWebBrowser browser = this.myScreengrabberWebView;
                MeterViewModel vm = this.viewModel;
                if (vm == null || browser == null)
                    return;
                Action<string> callback = js => browser.ExecuteScriptAsync(js);
                if (message.StartsWith(VALIDATE_CLOUD))
                {
                    Task.Run(() => MeterViewModel.ValidateCloud(message.Substring(VALIDATE_CLOUD.Length), callback));
                }
                else if (message.Contains("AddWifi") || message.Contains("SendProperty") || message.Contains("SendTestEmail"))
                {
                    Task.Run(() => vm.InterposeEncryption(message, callback));
                }
            }));
        }

        #endregion
        #region Flat File Downloading
        /// <summary>
        /// Cancels the token handed to the current DownloadFiles task. How quickly the download
        /// stops depends on how often DownloadFiles checks it.
        /// </summary>
        private void DownloadCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Support for pressing cancel during file uploads
            tokenSource.Cancel();
        }
        /// <summary>
        /// True means the screen grabber is zoomed in. ZoomInClick reads it to choose a branch and
        /// flips it.
        /// </summary>
        public bool zoomed = false;

        /// <summary>
        /// A null max toggles the zoom. max true forces zoom in, because zoomed is set to false
        /// first; max false forces zoom out. If the browser is not initialized, nothing changes,
        /// the flag included.
        /// </summary>
        public void ZoomInClick(bool? max = null)
        {
            if (this.myScreengrabberWebView.IsBrowserInitialized == false) return;

            if (max != null) {
                zoomed = !(bool)max;
            }
            // Zoom out: the page is 320 wide and zoomOut() runs. Note the two if statements: an
            // HVM first gets 485 for the browser and its scroller, then, not being an 831C, falls
            // into the else and the browser ends at 600 high, while the scroller stays at 485. An
            // 831C gets 435 for both.
            if (zoomed)
            {
                this.myScreengrabberWebView.Width = 320;
                if (this.viewModel.meterModel.IsHVM()) this.myScreengrabberWebView.Height = 485;
                if (this.viewModel.meterModel.IsHVM()) ((ScrollViewer)(this.myScreengrabberWebView.Parent)).Height = 485;
                if (this.viewModel.meterModel.Is831C())
                { 
                    this.myScreengrabberWebView.Height = 435;
                    ((ScrollViewer)(this.myScreengrabberWebView.Parent)).Height = 435;
                }
                else
                {
                    this.myScreengrabberWebView.Height = 600;
                }
                this.myScreengrabberWebView.ExecuteScriptAsync("zoomOut();");
                this.btnZoomImg.Source = new BitmapImage(new Uri((string)FindResource("ZoomInImage"), UriKind.Relative));
                this.zoomed = false;
            }
            else
            {
                // Zoom in: HVM and 831C get automatic sizes (NaN) for the browser and, through the
                // parent ScrollViewer, the scroller. Other meters get a fixed 720 × 1500 page with
                // the body zoomed to 245.2%. HVM runs zoomIn(); 831C runs no script.
                if (this.viewModel.meterModel.IsHVM() || this.viewModel.meterModel.Is831C())
                {
                    ((ScrollViewer)(this.myScreengrabberWebView.Parent)).Height = double.NaN;
                    this.myScreengrabberWebView.Height = Double.NaN;
                    this.myScreengrabberWebView.Width = Double.NaN;
                }
                else
                {
                    this.myScreengrabberWebView.Width = 720;
                    this.myScreengrabberWebView.Height = 1500;
                }
                if (this.viewModel.meterModel.IsHVM())
                {
                    this.myScreengrabberWebView.ExecuteScriptAsync("zoomIn();");
                }
                else if (!this.viewModel.meterModel.Is831C())
                {
                    this.myScreengrabberWebView.ExecuteScriptAsync("document.body.style.zoom = '245.2%';");
                }
                this.btnZoomImg.Source = new BitmapImage(new Uri((string)FindResource("ZoomOutImage"), UriKind.Relative));
                this.zoomed = true;
            }
        }

        public void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
           this.ZoomInClick();
        }

        public void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.OnScreenGrabberCopyCommand();
        }

        public void btnSave_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.OnScreenGrabberSaveCommand();
        }


        /// <summary>
        /// The user must confirm losing the connection, and the instrument must be in the Stop
        /// state. Only then does the normal firmware upgrade start, with UpgradingIntEt cleared.
        /// </summary>
        private void Button_831FirmwareClick(object sender, RoutedEventArgs e)
        {
            if (MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CONNECTION_WILL_BE_DISABLED_DURING_UPGRADE, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CONTINUE_Q, MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Cancel)
            {
                return;
            }
            if (this.viewModel.meterOperationState != BrireTo.SelmeVex.G4.Core.StateButtons.Stop)
            {
                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_INSTRUMENT_MUST_BE_STOPPED, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_ALERT, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                return;
            }
            else
            {
                this.viewModel.UpgradingIntEt = false;
                this.ButtonCalledFirmware();
            }
        }

        /// <summary>
        /// Same checks as Button_831FirmwareClick, with its own "must be stopped" message and
        /// UpgradingIntEt set.
        /// </summary>
        private void Button_831INTFirmwareClick(object sender, RoutedEventArgs e)
        {
            if (MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CONNECTION_WILL_BE_DISABLED_DURING_UPGRADE, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CONTINUE_Q, MessageBoxButton.OKCancel, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Cancel)
            {
                return;
            }
            if (this.viewModel.meterOperationState != BrireTo.SelmeVex.G4.Core.StateButtons.Stop)
            {
                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_INSTRUMENT_MUST_BE_STOPPED_INTET, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_ALERT, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                return;
            }
            else
            {
                // UpgradeMeter asks for an 831-INT-ET file instead of running the wizard.
                this.viewModel.UpgradingIntEt = true;
                this.ButtonCalledFirmware();
            }
        }

        /// <summary>
        /// IsClosing is set first, so OnLoaded, the timer and the tile handlers skip their work
        /// while the tab goes away. A non-modal cancel dialog shows "USB" or "address : port", the
        /// tab is closed through the messenger, and the upgrade runs against the catalog entry that
        /// matches this meter. Any exception is shown to the user with its message.
        /// </summary>
        private void ButtonCalledFirmware()
        {
            try
            {
                this.viewModel.IsClosing = true;
                ConnectCancelDlg ccd = new ConnectCancelDlg(false);
                ccd.Owner = Application.Current.MainWindow;
                ccd.meterInfoString.Content = viewModel.ConnectionType == ConnectionTypes.USB ? "USB" : $"{viewModel.IpAddress} : {viewModel.Port}";
                ccd.Show();
                LogFile.WriteLog("ButtonCalledFirmware() calling CloseTab() via message");
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", this.viewModel.Header);

                MeterUniqueId savedMeter = MeterCatalog.GetMeterByValue(viewModel.meterModel.MeterType, viewModel.SerialNumber, viewModel.IpAddress, 0, MeterUniqueId.ConnectionStates.Unknown, viewModel.MeterName);
                this.viewModel.UpgradeMeter(savedMeter, "", false);
            }
            catch (Exception ex)
            {
                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_UPGRADE_PROCESS_UNABLE_TO_LAUNCH + ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
        }

        /// <summary>
        /// Does nothing if the user chooses to keep audio streaming. Otherwise the screen grabber
        /// tile is maximized and scrollbars are turned off for 831C and HVM. If the view is not
        /// zoomed, the zoomed-out size from ZoomInClick is reapplied, with 495 instead of 485 for
        /// HVM; as there, an HVM browser ends at 600 high because the else branch also applies to
        /// it.
        /// </summary>
        private void MaximizeScreenGrabber_Click(object sender, RoutedEventArgs e)
        {
            if (!CancelStopAudioStream())
            {
                this.ScreengrabberTile.TileViewItemState = TileViewItemState.Maximized;
                this.ViewMeterManagerBtn.Focus();
                if (this.viewModel.meterModel.Is831C() || this.viewModel.meterModel.IsHVM())
                {
                    this.ScreengrabberScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    this.ScreengrabberScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
                if (!this.zoomed)
                {
                    this.myScreengrabberWebView.Width = 320;
                    if (this.viewModel.meterModel.IsHVM()) this.myScreengrabberWebView.Height = 495;
                    if (this.viewModel.meterModel.IsHVM()) ((ScrollViewer)(this.myScreengrabberWebView.Parent)).Height = 495;
                    if (this.viewModel.meterModel.Is831C())
                    {
                        this.myScreengrabberWebView.Height = 435;
                        ((ScrollViewer)(this.myScreengrabberWebView.Parent)).Height = 435;
                    }
                    else
                    {
                        this.myScreengrabberWebView.Height = 600;
                    }
                    // The zoomOut() call is allowed to fail silently, because the browser may not
                    // be ready yet.
                    try
                    {
                        if (this.myScreengrabberWebView?.IsBrowserInitialized == true)
                        {
                            this.myScreengrabberWebView.ExecuteScriptAsync("zoomOut();");
                        }
                    }
                    catch
                    {
                        // Null reference error
                    }
                    this.btnZoomImg.Source = new BitmapImage(new Uri((string)FindResource("ZoomInImage"), UriKind.Relative));
                    this.btnCopyImg.Source = new BitmapImage(new Uri((string)FindResource("CopyIconImage"), UriKind.Relative));
                    this.btnSaveImg.Source = new BitmapImage(new Uri((string)FindResource("SaveIconImage"), UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// Maximizes the meter manager only if the user did not choose to keep audio streaming.
        /// </summary>
        private void MaximizeMeterManager_Click(object sender, RoutedEventArgs e)
        {
            if (!CancelStopAudioStream())
            {
                this.MeterMgrTile.TileViewItemState = TileViewItemState.Maximized;
            }
        }

        private void MaximizeAudCal_Click(object sender, RoutedEventArgs e)
        {
            this.AudCalTile.TileViewItemState = TileViewItemState.Maximized;
        }

        /// <summary>
        /// false selects the format path and true the restore path of the same view-model action.
        /// </summary>
        private void BtnFormatRestore_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel?.ClickedFormatRestore(false);
        }

        private void BtnRestore_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel?.ClickedFormatRestore(true);
        }

        private void BtnHvm100Recovery_Click(object sender, RoutedEventArgs e)
        {
            if (this.viewModel != null)
            {
                new HVM100RecoveryDlg(this.viewModel) { Owner = Window.GetWindow(this) }.ShowDialog();
            }
        }

        // If any of the meter tabs, except for Audio Stream, are selected, cancel streaming if active
        // to verify that the user wants to stop before actually stopping it
        private void ManagerMaintTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Verify that audio streaming has stopped when switching away from AudioStreaming tab
            bool leftAudioStreamTab = e.RemovedItems.OfType<TabItem>().Any(x => x.Name == "AudioStream");

            // While a calibration runs, the event is marked handled and no browser or tab content
            // is changed.
            if (viewModel != null && viewModel.Calibrating)
            {
                e.Handled=true;
                return;
            }
            // The check is posted so the prompt appears after the selection change has finished.
            // If the user keeps streaming, the AudioStream tab is selected again.
            if (leftAudioStreamTab)
            {
                this.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (CancelStopAudioStream() == true)
                    {
                        // If user canceled, selected audio stream tab again..
                        this.ManagerMaintTabs.SelectedIndex = this.ManagerMaintTabs.Items.IndexOf(AudioStream);
                    }
                }));
            }
            // The new tab is identified by its header text, compared with localized resource
            // strings, so renaming a resource changes which branch a tab takes.
            if (e.AddedItems.Count > 0)
            {
                string newTabName = String.Empty;
                if (e.AddedItems[0] is TabItem newTab)
                {
                    newTabName = (string)newTab.Header;
                    if (newTabName == BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_calibrate)
                    {
                        // Embed the Calibrator Control/Widget in the scrollviewer
                        try
                        {
                            // Remove the Audio streaming code from web browser that is displayed in calibrator tab
                            this.MeterManagerBrowser.IsBrowserInitializedChanged -= audioStreaming_IsBrowserInitializedChanged;
                            // Leaving audio streaming for Calibrate detaches the streaming
                            // handlers, so calibration page output is not treated as streaming
                            // events.
                            this.MeterManagerBrowser.ConsoleMessage -= AudioStreaming_ConsoleMessage;
                            // Only an 831C shows a calibrate page in the meter manager browser:
                            // the localized Awesome page on its Calibrate tab, loaded only if that
                            // page is not already shown. On every other model the dock is hidden.
                            if (viewModel.ModelNumber == "831C")
                            {

                                if (MeterManagerBrowser.Address == null || !MeterManagerBrowser.Address.Contains("Awesome.html"))
                                {
                                    if (MeterManagerBrowser.IsBrowserInitialized)
                                    {
                                        MeterManagerBrowser.LoadHtml("<html><body></body></html>", "http://localhost");
                                    }
                                    MeterManagerBrowser.Address = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/{BrireTo.SelmeVex.G4.Core.Lang.Language}/Awesome.html?meter&live&831C&tbName=Calibrate&pg=0&g4=true";
                                }
                                this.CalibratorPanel.Visibility = Visibility.Collapsed;
                                this.Overlay.Visibility = Visibility.Collapsed;
                                MessagePump.SleepWithPump(50);
                                this.MeterManagerBrowserDock.Height = 398;
                                this.MeterManagerBrowserDock.MinHeight = 308;
                                this.MeterManagerBrowserDock.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                this.MeterManagerBrowserDock.Visibility = Visibility.Collapsed;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogFile.WriteLog($"Calibrate (MeterView.xaml.cs) Exception: {ex.Message}");
                        }
                    }

                    // Check for Audio Streaming tab
                    else if (newTabName == BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_audioStreaming)
                    {
                        try
                        {
                            // The page is loaded only if AudioStreaming.html is not already shown.
                            // Versions are compared as strings, so HLD "2.300" is below "2.313"
                            // and gets the page without language or query; later versions get the
                            // localized page with g4=true.
                            if (MeterManagerBrowser.Address == null || !MeterManagerBrowser.Address.Contains("AudioStreaming.html"))
                            {
                                if (MeterManagerBrowser.IsBrowserInitialized)
                                {
                                    MeterManagerBrowser.LoadHtml("<html><body></body></html>", "http://localhost");
                                }
                                if (viewModel.HLDVersion.CompareTo("2.313") < 0)
                                {
                                    MeterManagerBrowser.Address = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/AudioStreaming.html";
                                }
                                else
                                {
                                    MeterManagerBrowser.Address = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/" + BrireTo.SelmeVex.G4.Core.Lang.Language + "/AudioStreaming.html?g4=true";
                                }
                            }

                            // The initialization and console handlers are attached each time this
                            // tab is selected, and they are detached again when Calibrate is
                            // selected.
                            this.MeterManagerBrowser.IsBrowserInitializedChanged += audioStreaming_IsBrowserInitializedChanged;
                            this.MeterManagerBrowser.ConsoleMessage += AudioStreaming_ConsoleMessage;
                            MessagePump.SleepWithPump(50);
                            this.MeterManagerBrowserDock.Height = 400;
                            this.MeterManagerBrowserDock.Visibility = Visibility.Visible;
                        }
                        catch (Exception ex)
                        {
                            LogFile.WriteLog($"Audio Streaming (MeterView.xaml.cs) Exception: {ex.Message}");
                        }

                    }
                    else
                    {
                    // Every other tab hides the browser dock.
                    this.MeterManagerBrowserDock.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Stops the audio streaming if audio is streaming and the user agrees to leave the tab.
        /// </summary>
        /// <returns>Returns whether or not to cancel leaving the tab.</returns>
        private bool CancelStopAudioStream()
        {
            // Prompts only when an 831A is streaming. "Yes" stops the stream and returns false
            // (leave). "No" returns true, which callers treat as cancelling the tile or tab
            // change. In every other case it returns false without asking.
            bool cancelLeave = false;
            if (viewModel != null)
            {
                if (audioStreamingComm != null && audioStreamingComm.IsRunning && this.viewModel.Is831A)
                {
                    if (MsgBox.Show(Lang.Get("GIDS_LEAVE_TAB_AND_STOP_AUDIO_STREAMING"), Lang.Get("GIDS_STOP_AUDIO_STREAMING"), MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.No)
                    {
                        cancelLeave = true;
                    }
                    else
                    {
                        audioStreamingComm.Stop(false);
                    }
                }
            }
            return cancelLeave;
        }

        // Restore the proper orientation when maximizing/restoring and prevent restoring while audio streaming is active
        private void AudCalTile_StateChanging(object sender, TileViewCancelEventArgs args)
        {
            // Tile buttons and browsers are turned off for the length of the animation. Any other
            // tile state than Maximized lines the minimized tiles up on the left.
            DisableStateChangeButtons();
            if (this.AudCalTile.TileViewItemState != TileViewItemState.Maximized)
            {
                this.Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Left;
            }
        }

        /// <summary>
        /// Turns the tile buttons and browsers off, then back on after the Tiles animation duration
        /// × DELAY_FACTOR; for 500 ms that is 875 ms. If Tiles is null, the delay stays zero. A
        /// call made while a cycle is pending returns straight away, and inProcess is cleared on
        /// the UI thread when the controls come back.
        /// </summary>
        private void DisableStateChangeButtons()
        {
            TimeSpan delay = new TimeSpan();
            lock (mutex)
            {
                if (inProcess)
                {
                    return;
                }
                inProcess = true;
            }
            ToggleStateChange(false);
            if (this.Tiles != null)
            {
                delay = this.Tiles.AnimationDuration;
            }
            Task.Run(async () =>
            {
                await Task.Delay((int)(delay.TotalMilliseconds * DELAY_FACTOR));
                // Re-enabling is dispatched because the timer continuation runs on a pool thread,
                // and these controls belong to the UI thread.
                await this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    ToggleStateChange(true);
                    inProcess = false;
                }));
            });
        }

        /// <summary>
        /// Each element is null-checked because the browsers are set to null by Dispose, and this
        /// can still run from a pending re-enable afterwards. Browsers are collapsed, not only
        /// disabled, while state is false.
        /// </summary>
        private void ToggleStateChange(bool state)
        {
            if (this.ViewMeterManagerBtn != null)
            {
                this.ViewMeterManagerBtn.IsEnabled = state;
            }
            if (this.MaximizeToLiveView != null)
            {
                this.MaximizeToLiveView.IsEnabled = state;
            }
            if (this.MaximizeToLiveViewBtn != null)
            {
                this.MaximizeToLiveViewBtn.IsEnabled = state;
            }
            if (this.MaximizeToAudCal != null)
            {
                this.MaximizeToAudCal.IsEnabled = state;
            }
            if (this.MaximizeToScreenGrabber != null) {
                this.MaximizeToScreenGrabber.IsEnabled = state;
            }
            if (this.myScreengrabberWebView != null)
            {
                this.myScreengrabberWebView.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
            }
            if (this.MeterManagerBrowser != null)
            {
                this.MeterManagerBrowser.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
            }
            if(this.BrowserAudCal != null) { 
                this.BrowserAudCal.Visibility = (state) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Restore the proper orientation when maximizing/restoring and stop audio streaming when switching to live view tab
        private void MeterMgrTile_StateChanging(object sender, TileViewCancelEventArgs args)
        {
            // The view model gets the tile's state as it was when the event fired. If the tile was
            // not maximized, the change can be cancelled by CancelStopAudioStream, and minimized
            // tiles go to the left in AudCal mode and to the right otherwise.
            DisableStateChangeButtons();
            if (viewModel != null) { viewModel.MeterManagerState = MeterMgrTile.TileViewItemState; }
            if (this.MeterMgrTile.TileViewItemState != TileViewItemState.Maximized)
            {
                args.Cancel = CancelStopAudioStream();
                this.Tiles.MinimizedItemsOrientation = (viewModel.IsAudCalMode) ? MinimizedItemsOrientation.Left : MinimizedItemsOrientation.Right;
            }
        }

        /// <summary>
        /// Raised when changes to ScreengrabberTile's state are made,
        /// if audio streaming is happening, restore proper orientation
        /// and cancel the switch to the ScreenGrabber tab.
        /// </summary>
        /// <param name="sender">The tile.</param>
        /// <param name="args">Some  arguments.</param>
        private void ScreengrabberTile_StateChanging(object sender, TileViewCancelEventArgs args)
        {
            // When the tile was maximized, the change can be cancelled to keep audio streaming;
            // otherwise minimized tiles go to the left. If the change goes ahead and the browser
            // is ready, a visible tile navigates to its model's page only when a different page is
            // shown and then restarts grabbing. A minimized tile stops grabbing and refreshes the
            // measurement and system properties.
            DisableStateChangeButtons();
            if (this.ScreengrabberTile.TileViewItemState != TileViewItemState.Maximized)
            {
                this.Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Left;
            }
            else
            {
                args.Cancel = CancelStopAudioStream();
            }

            string js = string.Empty;
            if (args.Cancel == false && viewModel != null && myScreengrabberWebView != null && myScreengrabberWebView.IsBrowserInitialized)
            {
                if (this.ScreengrabberTile.TileViewItemState != TileViewItemState.Minimized)
                {
                    bool reload = false;
                    // During calibration, "&zoomIn" is appended to the page query.
                    string zoomInit = (this.viewModel.meterOperationState == StateButtons.Calibrating) ? "&zoomIn" : string.Empty;
                    string subPath = string.Empty;

                    this.viewModel.LangUrl = "/" + BrireTo.SelmeVex.G4.Core.Lang.Language;
                    // Per-model page and language prefix. HVM200 uses the localized Awesome page.
                    // HVM100/300 use StreamingData with the model name, for example "&HVM300",
                    // localized only from HLD "2.313" on. 831C, LxT and 831 use the unlocalized
                    // ScreenGrabber page.
                    switch (viewModel.meterModel.MeterType)
                    {
                        case MeterType.HVM200:
                            {
                                subPath = "/Awesome.html?g4=true&meter";
                                reload = !myScreengrabberWebView.Address.Contains("Awesome.html");

                                this.ScreengrabberScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                                this.ScreengrabberScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                            }
                            break;
                        case MeterType.HVM100:
                        case MeterType.HVM300:
                            {
                                subPath = "/HVM/StreamingData.html?g4=true&meter" + zoomInit + "&" + Enum.GetName(typeof(MeterType), viewModel.meterModel.MeterType);
                                reload = !myScreengrabberWebView.Address.Contains("StreamingData.html");
                                if (viewModel.HLDVersion.CompareTo("2.313") < 0)
                                {
                                    viewModel.LangUrl = String.Empty;
                                }

                                this.ScreengrabberScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                                this.ScreengrabberScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                            }
                            break;
                        case MeterType.M831C:
                            {
                                subPath = "/ScreenGrabber.html?g4=true" + zoomInit;
                                reload = !myScreengrabberWebView.Address.Contains("ScreenGrabber.html");

                                viewModel.LangUrl = string.Empty;
                            }
                            break;
                        case MeterType.LxT:
                        case MeterType.M831:
                        case MeterType.LxTII:
                        default:
                            {
                                subPath = "/ScreenGrabber.html?g4=true" + zoomInit;
                                reload = !myScreengrabberWebView.Address.Contains("ScreenGrabber.html");

                                viewModel.LangUrl = string.Empty;
                            }
                            break;
                    }
                    // Analog and serial connections ask the page to poll every 1500 ms. The other
                    // navigation paths in this file use 1000.
                    if ((ConnectionTypes.Analog == this.viewModel.ConnectionType) || (ConnectionTypes.Serial == this.viewModel.ConnectionType))
                    {
                        subPath += "&interval=1500";
                    }
                    // For an 831 over USB that is not calibrating, the script becomes
                    // "window.location = '" + BaseUrl + "/ScreenGrabber.html?g4=true'".
                    js = "window.location = '" + viewModel.BaseUrl + viewModel.LangUrl + subPath + "'";
                    if (myScreengrabberWebView.CanExecuteJavascriptInMainFrame)
                    {
                        // A null Address is set to empty and the page is loaded. Otherwise the
                        // page is reloaded only if it is the wrong one. restartTheGrabbing() is
                        // sent in every case.
                        if (myScreengrabberWebView.Address == null)
                        {
                            myScreengrabberWebView.Address = string.Empty;
                            myScreengrabberWebView.ExecuteScriptAsync(js);
                        }
                        else if (reload)
                        {
                            myScreengrabberWebView.ExecuteScriptAsync(js);
                        }
                        js = "restartTheGrabbing();";
                        this.myScreengrabberWebView.ExecuteScriptAsync(js);
                    }
                }
                else
                {
                    if (myScreengrabberWebView.CanExecuteJavascriptInMainFrame)
                    {
                        js = "stopTheGrabbing();";
                        myScreengrabberWebView.ExecuteScriptAsync(js);
                    }

                    this.viewModel.meterModel.GetMeasurementProperties(true);
                    this.viewModel.meterModel.GetSystemProperties(false);
                }
            }
        }

        // Maintain proper orientation by reloading html so that style media queries are resolved
        private void Tiles_Restored(object sender, TileViewEventArgs args)
        {
            // Navigates back to the page matching the meter type when a different one is loaded:
            // ScreenGrabber for 831A, StreamingData for HVM, and the localized Awesome page for
            // 831C. Other meter types match none of the three tests and are left alone. Nothing is
            // sent while the tab is closing.
            if (this.viewModel != null && this.myScreengrabberWebView.Address != null)
            {
                if (
                    (!this.myScreengrabberWebView.Address.Contains("ScreenGrabber.html") && this.viewModel.meterModel.Is831A()) ||
                    (!this.myScreengrabberWebView.Address.Contains("StreamingData.html") && this.viewModel.meterModel.IsHVM()) ||
                    (!this.myScreengrabberWebView.Address.Contains("Awesome.html") && this.viewModel.meterModel.Is831C())
                )
                {
                    string js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/ScreenGrabber.html?g4=true'";
                    if (viewModel.meterModel.IsHVM())
                    {
                        string model = "HVM200";
                        if (viewModel.meterModel.IsHVM100())
                        {
                            model = "HVM100";
                        }
                        string url = "/" + BrireTo.SelmeVex.G4.Core.Lang.Language;
                        if (this.viewModel.HLDVersion.CompareTo("2.313") < 0)
                        {
                            url = "";
                        }
                        js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}" + url + $"/HVM/StreamingData.html?g4=true&meter&{model}'";
                    }
                    else if (viewModel.meterModel.Is831C())
                    {
                        js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/" + BrireTo.SelmeVex.G4.Core.Lang.Language + $"/Awesome.html?g4=true&meter'";
                    }

                    if (viewModel.ConnectionType == ConnectionTypes.Analog || viewModel.ConnectionType == ConnectionTypes.Serial)
                    {
                        js += "&interval=1000";
                    }
                    if (!this.viewModel.IsClosing)
                    {
                        this.myScreengrabberWebView.ExecuteScriptAsync(js);
                    }
                }
            }
        }

        private void Tiles_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Mouse-button overload of the Run handler. Unlike the routed-event version, it neither
        /// checks EnableDataMgrButtons nor asks for a fast status update.
        /// </summary>
        private void ButtonClick_Run(object sender, MouseButtonEventArgs e)
        {
            StateButtons fakeMeterState = viewModel.meterOperationState;
            viewModel.MeterRunCommand();
            this.UpdateOpsButtonsStates(StateButtons.Run, ref fakeMeterState);
            viewModel.meterOperationState = fakeMeterState;
        }

        private void BtnCertReminders_Click(object sender, RoutedEventArgs e)
        {
            CalCertRemindersDlg dlg = new CalCertRemindersDlg(viewModel);
            dlg.ShowDialog();
        }

        /// <summary>
        /// The label reflects whether anything is selected: with any selection it offers "deselect
        /// all", with none "select all". SelectDeselectFiles reads it to decide what to do.
        /// </summary>
        private void DataFileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataFileList.SelectedItems.Count > 0)
            {
                SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_DESELECT_ALL;
            }
            else
            {
                SelectButton.Content = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SELECT_ALL;
            }
        }

        private void BtnLockMeter_Click(object sender, RoutedEventArgs e)
        {
            LockMeterDlg dlg = new LockMeterDlg(viewModel);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
        }

        #region Sync Clocks
        /// <summary>
        /// The clock dialog is modal and owned by the main window, so it stays in front of it.
        /// </summary>
        private void BtnSyncClocks_Click(object sender, RoutedEventArgs e)
        {
            SyncClocksDlg dlg = new SyncClocksDlg(viewModel);
            dlg.Owner = Application.Current.MainWindow;
            dlg.ShowDialog();
        }
        #endregion

        /// <summary>
        /// Reboot and reset are handed straight to the view model; any confirmation happens there.
        /// </summary>
        private void BtnRebootMeter_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClickedReboot();
        }

        private void BtnResetMeter_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClickedReset();
        }


        #region Worker thread callbacks to ui buttons for audio calibration messaging
        /// <summary>
        /// These buttons answer a calibration prompt raised by a worker thread. OK answers Yes, the
        /// same as the Yes button.
        /// </summary>
        private void CalYesButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.RaiseCalEvent(MessageBoxResult.Yes);
        }

        private void CalCancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.RaiseCalEvent(MessageBoxResult.Cancel);
        }

        private void CalNoButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.RaiseCalEvent(MessageBoxResult.No);
        }

        private void CalOkayButton_Click(object sender, RoutedEventArgs e)
        {
            this.viewModel.RaiseCalEvent(MessageBoxResult.Yes);
        }
        #endregion

        #endregion

        /// <summary>
        /// Clicking the same header again reverses the order. A new header keeps the current
        /// direction. For example, Name gives bDesc true, Name again gives false, and Size then
        /// sorts with false as well.
        /// </summary>
        private void tbSorter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // reverse the order
            if (this.lastSort == sender)
            {
                this.bDesc = !this.bDesc;
            }
            this.lastSort = sender;

            if (sender == tbStartTime)
            {
                Utility.Sort(viewModel.MeasDataFileList, (li) => li.DateTime, this.bDesc);

            }
            else if (sender == tbName)
            {
                Utility.Sort(viewModel.MeasDataFileList, (li) => li.FileName, this.bDesc);
            }
            else if (sender == tbSize)
            {
                Utility.Sort(viewModel.MeasDataFileList, (li) => li.FileSize, this.bDesc);
            }
            else if (sender == tbType)
            {
                Utility.Sort(viewModel.MeasDataFileList, (li) => li.Mode, this.bDesc);
            }
        }

        #region Clean up memory
        /// <summary>
        /// Releases everything the view held, in this order: browsers (handlers removed before
        /// CloseBrowser(true) and Dispose), settings mount, audio streaming, token source, timer,
        /// and finally the view model unless it is already disposed. Each field is set to null
        /// afterwards, which the handlers' null checks rely on if an event still arrives.
        /// </summary>
        public void Dispose()
        {
            this.imgLoading = null;
            if (this.myScreengrabberWebView != null)
            {
                this.myScreengrabberWebView.ConsoleMessage -= this.ScreengrabberConsoleMessageHandler;
                this.myScreengrabberWebView.LoadingStateChanged -= myScreengrabberWebView_LoadingStateChanged;
                this.myScreengrabberWebView.IsBrowserInitializedChanged -= myScreengrabberWebView_IsBrowserInitializedChanged;
                this.myScreengrabberWebView?.GetBrowser()?.CloseBrowser(true);
                this.myScreengrabberWebView?.Dispose();
                this.myScreengrabberWebView = null;
            }
            if (this.MeterManagerBrowser != null)
            {
                this.MeterManagerBrowser.ConsoleMessage -= AudioStreaming_ConsoleMessage;
                this.MeterManagerBrowser.LoadingStateChanged -= audioStreaming_LoadingStateChanged;
                this.MeterManagerBrowser.IsBrowserInitializedChanged -= audioStreaming_IsBrowserInitializedChanged;
                this.MeterManagerBrowser?.GetBrowser()?.CloseBrowser(true);
                this.MeterManagerBrowser?.Dispose();
                this.MeterManagerBrowser = null;
            }
            // The AudCal browser is skipped if it is already disposed.
            if (this.BrowserAudCal != null && this.BrowserAudCal.IsDisposed == false)
            {
                this.BrowserAudCal.IsBrowserInitializedChanged -= myAudCalWebView_IsBrowserInitializedChanged;
                this.BrowserAudCal?.GetBrowser()?.CloseBrowser(true);
                this.BrowserAudCal?.Dispose();
                this.BrowserAudCal = null;
            }
            if (currentSettingsMount != null)
            {
                currentSettingsMount.StatusUpdated -= this.G4Comm_StatusUpdated;
                currentSettingsMount.Dispose();
                currentSettingsMount = null;
            }
            if (this.audioStreamingComm != null)
            {
                this.audioStreamingComm.Dispose();
                this.audioStreamingComm = null;
            }
            if (this.tokenSource != null)
            {
                this.tokenSource.Dispose();
                this.tokenSource = null;
            }

            if (this.RefreshTimer != null)
            {
                this.RefreshTimer.Dispose();
                this.RefreshTimer = null;
            }

            if (this.viewModel != null)
            {
                if (this.viewModel.IsDisposed != true) { this.viewModel.Dispose(); }
                this.viewModel = null;
            }
        }
        #endregion

        #region Instrument modes and browser events

        /// <summary>
        /// Changing mode leaves the lock button enabled only for level mode; spectrum, RT60 and
        /// VIB_MON disable it. A failed mode change leaves it as it was.
        /// </summary>
        private void SLM_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel?.SetMeterMode(InstrumentMode.INSTRUMENT_LEVEL) == true)
            {
                this.BtnLockMeter.IsEnabled = true;
            }
        }
        private void FFT_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel?.SetMeterMode(InstrumentMode.INSTRUMENT_SPECTRUM) == true)
            {
                this.BtnLockMeter.IsEnabled = false;
            }
        }
        private void RA_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel?.SetMeterMode(InstrumentMode.INSTRUMENT_RT60) == true)
            {
                this.BtnLockMeter.IsEnabled = false;
            }
        }

        /// <summary>
        /// Besides the mode change, a successful switch to VIB_MON minimizes the meter manager and
        /// screen grabber tiles, maximizes AudCal, and lines the minimized tiles up on the left.
        /// </summary>
        private void Aud_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel?.SetMeterMode(InstrumentMode.VIB_MON) == true)
            {
                this.BtnLockMeter.IsEnabled = false;
                this.MeterMgrTile.TileViewItemState = TileViewItemState.Minimized;
                if (viewModel != null) viewModel.MeterManagerState = TileViewItemState.Minimized;
                this.ScreengrabberTile.TileViewItemState = TileViewItemState.Minimized;
                this.AudCalTile.TileViewItemState = TileViewItemState.Maximized;
                this.Tiles.MinimizedItemsOrientation = MinimizedItemsOrientation.Left;
            }
        }

        /// <summary>
        /// The color theme is applied each time a page finishes loading, since every navigation
        /// replaces the page and its styles.
        /// </summary>
        private void audioStreaming_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                if (sender is CefSharp.Wpf.ChromiumWebBrowser chromiumWebBrowser)
                {
                    try
                    {
                        App.SetHtmlColorTheme(chromiumWebBrowser);
                    }

                    catch (Exception ex)
                    {
                        LogFile.WriteLog($"Exception occurred in audioStreaming_LoadingStateChanged().  Ex: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Once the browser is initialized, CleanupElement is set to this control.
        /// </summary>
        private void audioStreaming_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue as bool? == true)
            {
                this.MeterManagerBrowser.CleanupElement = this;
            }
        }

        private void myScreengrabberWebView_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Have to fix the colors since the HTML doesn't change, so let the HTML finish loading first
            if (!e.IsLoading)
            {
                if (sender is CefSharp.Wpf.ChromiumWebBrowser chromiumWebBrowser)
                {
                    try
                    {
                        App.SetHtmlColorTheme(chromiumWebBrowser);
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog($"Exception occurred in myScreengrabberWebView_LoadingStateChanged().  Ex: {ex.Message}");
                    }
                }
            }
        }

        private void myScreengrabberWebView_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue as bool? == true)
            {
                try
                {
                    if (this.viewModel != null && !this.viewModel.IsClosing)
                    {
                        string path = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/ScreenGrabber.html?g4=true";
                        if (viewModel.meterModel.IsHVM())
                        {
                            string model = "HVM200";
                            if (viewModel.meterModel.IsHVM100())
                            {
                                model = "HVM100";
                            }
                            string url = "/" + BrireTo.SelmeVex.G4.Core.Lang.Language;
                            if (this.viewModel.HLDVersion.CompareTo("2.313") < 0)
                            {
                                url = "";
                            }
                            path = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}" + url + $"/HVM/StreamingData.html?g4=true&meter&{model}";
                        }
                        else if (viewModel.meterModel.Is831C())
                        {
                            path = $"{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/" + BrireTo.SelmeVex.G4.Core.Lang.Language + $"/Awesome.html?g4=true&meter";
                        }
                        if (viewModel.ConnectionType == ConnectionTypes.Analog || viewModel.ConnectionType == ConnectionTypes.Serial)
                        {
                            path += "&interval=1000";
                        }
                        this.myScreengrabberWebView.Address = path;
                        // With the tile minimized, the UI is pumped for one second and then told
                        // to stop grabbing, so the hidden page does not keep fetching screens.
                        if (this.ScreengrabberTile.TileViewItemState == TileViewItemState.Minimized)
                        {
                            // Prevent a couple of screen grabs before the browser is loaded with data 
                            MessagePump.SleepWithPump(1000);
                            string js = "stopTheGrabbing(100);";
                            this.myScreengrabberWebView.ExecuteScriptAsync(js);
                        }
                        App.SetHtmlColorTheme(this.myScreengrabberWebView);
                    }
                }
                catch (Exception ex)
                {
                    LogFile.WriteLog($"Exception occurred in myScreengrabberWebView_IsBrowserInitializedChanged().  Exc: {ex.Message}");
                }
            }
        }

        #endregion

        #region Data Table Pagination

        /// <summary>
        /// First and last set absolute page numbers; previous and next step by one through the
        /// CurrentPageNum property.
        /// </summary>
        private void GoToFirstPage(object sender, RoutedEventArgs e) => this.viewModel.CurrentPageNum = 1U;
        private void GoToLastPage(object sender, RoutedEventArgs e) => this.viewModel.CurrentPageNum = Int32.MaxValue;
        private void GoToPreviousPage(object sender, RoutedEventArgs e) => this.viewModel.CurrentPageNum--;
        private void GoToNextPage(object sender, RoutedEventArgs e) => this.viewModel.CurrentPageNum++;

        /// <summary>
        /// Enter pushes the typed text to the bound source right away and marks the key handled, so
        /// it goes no further.
        /// </summary>
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var tb = sender as TextBox;
                tb?.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                e.Handled = true;
            }
        }

        /// <summary>
        /// On losing focus, the box is refreshed from the bound source value.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var tb = sender as TextBox;
            tb?.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            e.Handled = true;
        }

        #endregion

        /// <summary>
        /// Counts a Shift-then-Ctrl sequence. Shift raises it to 1, Ctrl raises it to 2 only from
        /// 1, and D at 2 or more opens DevTools for both browsers and resets it. Pressing Ctrl
        /// before Shift only reaches 1, so D does nothing. Releasing either modifier resets it to
        /// 0.
        /// </summary>
        public int keyState = 0;
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                if (keyState < 1) { keyState++; }
            }
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (keyState == 1) { keyState++; }
            }
            if (e.Key == Key.D && keyState > 1)
            {
                if (this.myScreengrabberWebView.IsBrowserInitialized) { this.myScreengrabberWebView.ShowDevTools(); }
                if (this.MeterManagerBrowser.IsBrowserInitialized) { this.MeterManagerBrowser.ShowDevTools(); }
                keyState = 0;
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                keyState = 0;
            }
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                keyState = 0;
            }
            // Delete uses the same path as the delete button, including the HVM100 case with
            // nothing selected.
            if (e.Key == Key.Delete)
            {
                this.DeleteSelectedFiles();
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Only the tab whose header matches the message acts, and only while its screen grabber
        /// tile is normal or maximized and the browser is initialized. If the page shown does not
        /// match the model, it navigates to the right page. An HVM200 on firmware "1.3" or later
        /// (compared as strings) is left as it is. Every other meter reloads its current page.
        /// </summary>
        private void UpdateScreenGrabber(string header)
        {
            if (viewModel == null)
            {
                return;
            }
            if (!this.myScreengrabberWebView.IsBrowserInitialized)
            {
                return;
            }

            if (header != viewModel.Header)
            {
                return;
            }

            TileViewItemState state = this.ScreengrabberTile.TileViewItemState;
            if (state == TileViewItemState.Maximized || state == TileViewItemState.Normal)
            {
                string zoomInit = "";
                if (viewModel.meterOperationState == StateButtons.Calibrating) { zoomInit = "&zoomIn"; }
                string js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/ScreenGrabber.html?g4=true{zoomInit}'";
                if (viewModel.meterModel.IsHVM())
                {
                    string model = "HVM200";
                    if (viewModel.meterModel.IsHVM100())
                    {
                        model = "HVM100";
                    }
                    string url = "/" + BrireTo.SelmeVex.G4.Core.Lang.Language;
                    if (this.viewModel.HLDVersion.CompareTo("2.313") < 0)
                    {
                        url = "";
                    }
                    js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}" + url + $"/HVM/StreamingData.html?g4=true&meter&{zoomInit}&{model}'";
                }
                else if (viewModel.meterModel.Is831C())
                {
                    js = $"window.location = '{(viewModel.Port == 443 ? "https" : "http")}://{viewModel.IpAddress}:{viewModel.Port}/" + BrireTo.SelmeVex.G4.Core.Lang.Language + $"/Awesome.html?g4=true&meter'";
                }

                if (
                    (!this.myScreengrabberWebView.Address.Contains("ScreenGrabber.html") && this.viewModel.meterModel.Is831A()) ||
                    (!this.myScreengrabberWebView.Address.Contains("StreamingData.html") && this.viewModel.meterModel.IsHVM()) ||
                    (!this.myScreengrabberWebView.Address.Contains("Awesome.html") && this.viewModel.meterModel.Is831C())
                )
                {
                    this.myScreengrabberWebView.ExecuteScriptAsync(js);
                }

                // An HVM200 with firmware 1.3 or later is left as it is.
                else if (this.viewModel.meterModel.IsHVM200() && this.viewModel.MeterFirmwareVersion.CompareTo("1.3") >= 0)
                {
                    // Do nothing
                }
                else
                {
                    this.myScreengrabberWebView.ExecuteScriptAsync("location.reload();");
                }
            }
        }

        /// <summary>
        /// A null checkbox value counts as true for this option and for opening files, the info
        /// dialog and showing all files. The xlsx and subfolder handlers treat null as false.
        /// </summary>
        private void AutomergeHVM100RecordsCheckbox_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.AutomergeHVM100Records = AutomergeHVM100RecordsCheckbox.IsChecked ?? true;
        }

        private void OpenFilesAfterDownloadCheckbox_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.OpenFilesAfterDownload = OpenFilesAfterDownloadCheckbox.IsChecked ?? true;
        }

        private void CreateXlsxFileCheckbox_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.ExportFilesToXlsx = CreateXlsxFileCheckbox.IsChecked == true ? true : false;
        }

        private void AddGeneralInfoToDownload_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.ShowGeneralInfoDialog = AddGeneralInfoCheckbox.IsChecked ?? true;
        }

        /// <summary>
        /// The file list is refreshed at once, because this option changes which files it contains.
        /// </summary>
        private void ShowAllFilesCheckbox_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.ShowFilesForAllModes = ShowAllFilesCheckbox.IsChecked ?? true;
            viewModel.RefreshDataFileList();
        }

        private void SpecifySubfolderCheckbox_Click(object sender, RoutedEventArgs e)
        {
            MainWindowViewModel.SpecifyDownloadSubfolder = SpecifySubfolderCheckbox.IsChecked == true ? true : false;
        }

        /// <summary>
        /// Copies five of the shared options into this tab's checkboxes. The HVM100 merge box is
        /// set only in the constructor.
        /// </summary>
        private void UpdateDownloadOptionsCheckboxes()
        {
            LogFile.WriteLog("UpdateDownloadOptionsCheckboxes() Setting checkbox to 'MainWindowViewModel.OpenFilesAfterDownload': " + MainWindowViewModel.OpenFilesAfterDownload.ToString());
            OpenFilesAfterDownloadCheckbox.IsChecked = MainWindowViewModel.OpenFilesAfterDownload;
            CreateXlsxFileCheckbox.IsChecked = MainWindowViewModel.ExportFilesToXlsx;
            AddGeneralInfoCheckbox.IsChecked = MainWindowViewModel.ShowGeneralInfoDialog;
            SpecifySubfolderCheckbox.IsChecked = MainWindowViewModel.SpecifyDownloadSubfolder;
            ShowAllFilesCheckbox.IsChecked = MainWindowViewModel.ShowFilesForAllModes;
        }

        // Limit the width of the tab browser and rescale its content
        private void MaintTabGroup_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only when the meter manager page can run script: the browser width follows the tab
            // up to CAL_TAB_WIDTH, and the page is asked to rescale with setZoom(1,5).
            if (this.viewModel != null && this.MeterManagerBrowser != null && this.MeterManagerBrowser.CanExecuteJavascriptInMainFrame)
            {
                this.MeterManagerBrowser.Width = (e.NewSize.Width <= CAL_TAB_WIDTH) ? e.NewSize.Width : CAL_TAB_WIDTH;
                this.MeterManagerBrowser.ExecuteScriptAsync("setZoom(1,5);");
            }
        }

        // Prevent switching tabs while a calibration is running
        private void ManagerMaintTabs_SelectedItemChangedEvent(object sender, SelectedItemChangedEventArgs e)
        {
            // Cancels any tab change while the view model reports a calibration running.
            if (this.viewModel != null)
            {
                if (this.viewModel.Calibrating)
                {
                    e.Cancel = true;
                }
            }
        }

        // Restore tiles to their default positions in case they are not docked or maximized
        private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Minimized height goes back to Auto, sized to content, whenever the root resizes.
            ScreengrabberTile.OnMinimizedHeight = new GridLength(0, GridUnitType.Auto);
            MeterMgrTile.OnMinimizedHeight = new GridLength(0, GridUnitType.Auto);
        }

        /// <summary>
        /// Focus given to the dock panel is passed to the screen grabber browser, so keys reach the
        /// meter page.
        /// </summary>
        private void Part_ScreenGrabberDockPanel1_GotFocus(object sender, RoutedEventArgs e)
        {
            this.myScreengrabberWebView.Focus();
        }

        /// <summary>
        /// Return, Page Down (Key.Next) and Page Up (Key.Prior) are sent straight to Chromium as
        /// key-down events with their Windows virtual-key codes 13, 34 and 33. The WPF event is
        /// marked handled so the surrounding controls do not also act on these keys. Other keys are
        /// left to normal routing.
        /// </summary>
        private void myScreengrabberWebView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Next || e.Key == Key.Prior)
            {
                KeyEvent key = new KeyEvent() { Type = KeyEventType.KeyDown };

                switch (e.Key)
                {
                    case Key.Return:
                        key.WindowsKeyCode = 13;
                        key.NativeKeyCode = 13;
                        break;
                    case Key.Next:
                        key.WindowsKeyCode = 34;
                        key.NativeKeyCode = 34;
                        break;
                    case Key.Prior:
                        key.WindowsKeyCode = 33;
                        key.NativeKeyCode = 33;
                        break;
                }
                e.Handled = true;
                this.myScreengrabberWebView.GetBrowser().GetHost().SendKeyEvent(key);
            }
        }

        /// <summary>
        /// Key-up counterpart with the same three keys and codes, so every forwarded key-down is
        /// paired with a key-up.
        /// </summary>
        private void myScreengrabberWebView_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Next || e.Key == Key.Prior)
            {
                KeyEvent key = new KeyEvent() { Type = KeyEventType.KeyUp };
                switch (e.Key)
                {
                    case Key.Return:
                        key.WindowsKeyCode = 13;
                        key.NativeKeyCode = 13;
                        break;
                    case Key.Next:
                        key.WindowsKeyCode = 34;
                        key.NativeKeyCode = 34;
                        break;
                    case Key.Prior:
                        key.WindowsKeyCode = 33;
                        key.NativeKeyCode = 33;
                        break;
                }
                e.Handled = true;
                this.myScreengrabberWebView.GetBrowser().GetHost().SendKeyEvent(key);
            }
        }

        // Push screengrabber navigation arrows to the CefSharp browser
        private void ScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The scroll viewer forwards key-down only, in the preview phase, so the browser gets
            // these keys before the scroll viewer can use them for paging.
            this.myScreengrabberWebView_KeyDown(sender, e);
        }

        // Pass mouse wheel event to the middle pane if there are too many files to fit
        private void DataFileList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel event is re-raised as a new MouseWheel event on the list's parent, and the
            // original is marked handled, so the outer pane scrolls instead of the list. Nothing
            // is done if another handler already handled the event or the parent is not a
            // UIElement.
            if (!e.Handled)
            {                
                UIElement parent = (sender as Control)?.Parent as UIElement;
                if (parent != null)
                {
                    e.Handled = true;
                    MouseWheelEventArgs eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                    eventArg.RoutedEvent = UIElement.MouseWheelEvent;
                    eventArg.Source = sender;
                    parent.RaiseEvent(eventArg);
                }
            }
        }
        private void myAudCalWebView_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        private void Part_AudCalDockPanel1_GotFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
