/*
 * Hosts two embedded Chromium browsers that edit instrument setups side by side. One shows setup
 * files served by the local setup server; the other shows the selected connected meter's own
 * pages. Buttons copy measurement or system setups between the two sides.
 * SetupManagerSelectMeterToShow turns a meter choice, from the dropdown or from messenger
 * notifications, into the meter browser's address, the per-meter status suspension and the
 * matching PC model. Every transfer first passes ProceedIfUnsavedChanges, which asks about unsaved
 * edits, name clashes and the new name before the view model's TransferPropertyFile runs. The PC
 * model string, the last shown meter name and the current property type are shared state that
 * every URL builder reads, so they must be set before a browser is navigated.
 */
namespace BrireTo.SelmeVex.G4.Views
{
    using BrireTo.SelmeVex.G4.Core;
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.G4.Utilities;
    using BrireTo.SelmeVex.G4.ViewModels;
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;

    using CefSharp;
    using CefSharp.Wpf;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDCommon.Properties;
    using BrireTo.SelmeVex.LDCommon.Utilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;


    /// <summary>
    /// Config Manager View.
    /// </summary>
    public partial class ConfigManagerView : UserControl
    {
        public ObservableCollection<ImageSource> ImageCollection = new ObservableCollection<ImageSource>();
        public int Port = App.SetupManagerPort;
        public double mZoom = 1.0; // Zoom factor for the meter view of Awesome.  Dependent upon screen DPI.
        public double sZoom = 148; // Zoom factor for the system view of Awesome.  Dependent upon screen DPI.

        string lastSelectedMeterName = string.Empty; // Used for showing the last selected metername in the connected meters dropdown.

        /// <summary>
        /// The current meter settings.
        /// </summary>
        private JsonMount currentMeterSettings = new JsonMount();

        /// <summary>Host name used to reach the local setup server.</summary>
        public static string Loopback = "localhost";

        /// <summary>
        /// Whether to prompt for a meter reboot.
        /// </summary>
        private bool PromptForMeterReboot = false;

        private const string VALIDATE_CLOUD = "ValidateCloud:";

        /// <summary>
        /// Initializes the view used for measurement and system configurations.
        /// </summary>
        public ConfigManagerView()
        {
            // InitializeComponent must run first, because every later step touches the browsers
            // and combo boxes created from the XAML.
            InitializeComponent();

            // Each status change of the mapped meter settings is pushed to the meter page through
            // setRunningState. The mount only carries a meter's data once
            // SetupManagerSelectMeterToShow calls MapSettings.
            currentMeterSettings.StatusUpdated += CurrentMeterSettings_StatusUpdated;

            // ReloadPropTab posts its work to the Dispatcher itself, so this message may be sent
            // from any thread. DisableProps receives a meter header and updates the reloading
            // overlay and the dropdown for it.
            App.Messenger.Register<PropsIndex>("Meant to tell the file lists to refresh", p => ReloadPropTab(p));
            App.Messenger.Register<string>("Currently Downloading", p => DisableProps(p));

            // Picks the system zoom for the three common horizontal DPI values. Any other DPI
            // keeps the 148 set by the field initializer.
            var dpiX = DpiUtilities.DpiX;
            if (dpiX == 96)
            {
                sZoom = 148;
            }
            else if (dpiX == 120)
            {
                sZoom = 128;
            }
            else if (dpiX == 144)
            {
                sZoom = 154;
            }

            ZoomBrowserWindows();

            // The dropdown uses MainWindow.MeterListing as its items, so meters added or removed
            // there change Items.Count, which the selection and enabling logic below depend on.
            this.MeasConnectedMetersDropdown.ItemsSource = MainWindow.MeterListing;

            // The PC combo order is fixed and relied on everywhere: indices 0 to 3 are added here.
            // GetMeterTypeFromPCCombo, setSelectedModel and the meter-to-combo sync in
            // SetupManagerSelectMeterToShow all assume this order.
            var ms831CPc = LDCommon.Properties.Resources.GIDS_Model831C + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
            var ms831Pc = LDCommon.Properties.Resources.GIDS_Model831 + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
            var msSsLxTPc = LDCommon.Properties.Resources.GIDS_SoundTrackLxT + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
            var msSseLxTPc = LDCommon.Properties.Resources.GIDS_SoundExpertLxT + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;

            this.MeasFilesOnPcComboBox.Items.Add(ms831CPc);
            this.MeasFilesOnPcComboBox.Items.Add(ms831Pc);
            this.MeasFilesOnPcComboBox.Items.Add(msSsLxTPc);
            this.MeasFilesOnPcComboBox.Items.Add(msSseLxTPc);

            // Indices 4 and 5 exist at construction only when the license type is Eval or HVM.
            // Otherwise AddHvmToComboBox appends them later, when the license-validated message
            // arrives.
            if (MainWindowViewModel.HvmLicenseValid == LicenseType.Eval || MainWindowViewModel.HvmLicenseValid == LicenseType.HVM)
            {
                var ms200Pc = LDCommon.Properties.Resources.GIDS_HVM200 + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
                var ms100Pc = LDCommon.Properties.Resources.GIDS_HVM100 + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
                this.MeasFilesOnPcComboBox.Items.Add(ms200Pc);
                this.MeasFilesOnPcComboBox.Items.Add(ms100Pc);
            }

            // Measurement is the starting view, so its switch button starts disabled and the
            // system button stays enabled.
            this.SwitchToMeasBtn.IsEnabled = false;

            // Restores the index that MeasFilesOnPcComboBox_DropDownClosed saved to the registry,
            // falling back to 1 when no value is stored.
            this.MeasFilesOnPcComboBox.SelectedIndex = RegistryAccess.Get<int>(string.Empty, "LastSelectedMeterType", 1);  // Default to Measurement 831

            // Sets m_pcSelectedModel from the restored index before any navigation reads it. For
            // indices 4 and 5 it also forces Measurement, which is skipped while the DataContext
            // is not yet a view model.
            this.setSelectedModel();

            if (this.MeasFilesOnPcComboBox.SelectedIndex == 4 || this.MeasFilesOnPcComboBox.SelectedIndex == 5)
            {
                this.SwitchToSysBtn.Visibility = Visibility.Hidden;
                this.SwitchToMeasBtn.Visibility = Visibility.Hidden;
            }

            myPcMeasPropsWebView.CleanupElement = this;
            mySlmMeasPropsWebView.CleanupElement = this;

            // The payload is ignored and the method runs with its default empty combo name, which
            // takes the automatic selection path.
            App.Messenger.Register<string>("Setup Manager - Select the Last Meter Connected", p => SetupManagerSelectMeterToShow());
            // Covers a license validated after construction; the two entries are appended at the
            // end of the PC list.
            App.Messenger.Register<string>("HVM license has been validated", p => AddHvmToComboBox());
            App.Messenger.Register<System.Tuple<bool, string>>("Connection status has changed", p => RefreshSlmBrowser(p));
        }

        /// <summary>
        /// Progress through the Shift, Ctrl, D sequence: 0 means nothing held, 1 means Shift held,
        /// 2 means Shift then Ctrl held.
        /// </summary>
        public int keyState = 0;
        /// <summary>
        /// Opens developer tools in both browsers when Shift, then Ctrl, then D are pressed. Trace:
        /// Shift down sets 1, and auto-repeat keeps it at 1. Ctrl down while at 1 sets 2. D while
        /// above 1 opens both tool windows and resets to 0. Pressing Ctrl before Shift leaves the
        /// state at 0, so the order matters.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                if (keyState < 1)
                    keyState = keyState + 1;
            }
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (keyState == 1)
                    keyState = keyState + 1;
            }
            if (e.Key == Key.D)
            {
                if (keyState > 1)
                {
                    myPcMeasPropsWebView.ShowDevTools();
                    mySlmMeasPropsWebView.ShowDevTools();
                    keyState = 0;
                }
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Releasing either Shift or Ctrl abandons the sequence, so D only opens developer tools
        /// while both are still held.
        /// </summary>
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

            base.OnKeyUp(e);
        }

        /// <summary>
        /// Adds the same two entries as the constructor's license branch, at the end of the PC
        /// combo list.
        /// </summary>
        private void AddHvmToComboBox()
        {
            var ms200Pc = LDCommon.Properties.Resources.GIDS_HVM200 + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
            var ms100Pc = LDCommon.Properties.Resources.GIDS_HVM100 + " " + LDCommon.Properties.Resources.GIDS_SettingsInPc;
            this.MeasFilesOnPcComboBox.Items.Add(ms200Pc);
            this.MeasFilesOnPcComboBox.Items.Add(ms100Pc);
        }

        /// <summary>
        /// Sends the mount's Status to the meter page as the argument of setRunningState. If the
        /// page cannot run script yet, this update is dropped rather than queued.
        /// </summary>
        private void CurrentMeterSettings_StatusUpdated(object sender, EventArgs e)
        {
            if (mySlmMeasPropsWebView.CanExecuteJavascriptInMainFrame)
            {
                string cmd = string.Format("setRunningState({0})", this.currentMeterSettings.Status.ToString());

                this.mySlmMeasPropsWebView.ExecuteScriptAsync(cmd);
            }
        }

        /// <summary>
        /// Maps window activation to the meter page's polling: true resumes run-state polling
        /// through mainGotFocus, false pauses it through mainLostFocus.
        /// </summary>
        private void ChangeFocus(bool activateTimers)
        {
            if (activateTimers)
            {
                this.mainGotFocus();
            }
            else
            {
                this.mainLostFocus();
            }
        }

        /// <summary>
        /// Called when [loaded].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reapplies the browser zoom once the control has loaded.
            ZoomBrowserWindows();
        }

        /// <summary>
        /// CefSharp raises console events on its own thread, so the work is posted to the WPF
        /// Dispatcher. The PC browser shows either measurement or system setups, so the current
        /// property type picks the receiving slot. That array slot is passed by ref so
        /// ProcessConsoleMessage can replace it.
        /// </summary>
        public void PcMeasPropsConsoleMessageHandler(object sender, ConsoleMessageEventArgs e)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                PropsIndex propsIndex = this.viewModel.WhichPropertyType == PropertyType.Measurement ? PropsIndex.PcMeasProps : PropsIndex.PcSysProps;
                ProcessConsoleMessage(e.Message, ref viewModel.PropertiesObjects[(byte)propsIndex], propsIndex);
            }));
        }

        /// <summary>
        /// Handles console output from the meter page. A message containing "Query String:" starts
        /// a secure session request for the selected meter instead of normal processing.
        /// </summary>
        public void SlmMeasPropsConsoleMessageHandler(object sender, ConsoleMessageEventArgs e)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (e.Message.Contains("Query String:"))
                {
                    getSecureSession(this.mySlmMeasPropsWebView);
                }
                else
                {
                    ProcessConsoleMessage(e.Message, ref viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps], PropsIndex.SlmMeasProps);
                }

                // When the meter page logs while no meter is connected, the browser is sent to the
                // blank page. The "Blank" check keeps the blank page's own console output from
                // reloading it again.
                if (!this.viewModel.MetersConnected && mySlmMeasPropsWebView.Address.IndexOf("Blank") < 0)
                {
                    mySlmMeasPropsWebView.Address = "http://" + Loopback + ":" + Port.ToString() + "/BlankScreen.html";
                    lblMetersConnected.Text = LDCommon.Properties.Resources.GIDS_NO_METERS_CONNECTED_SELECTED;
                }
            }));
        }


        /// <summary>
        /// Reloads the meter page only when it shows a system page; "ystem" matches both "system"
        /// and "System" in the address. The page shows its reloading indicator and reloads 200 ms
        /// later.
        /// </summary>
        private void ReloadOppositeTab(PropsIndex index)
        {
            // we dont' want anything based on index, just which tab is active
            if (mySlmMeasPropsWebView.Address.Contains("ystem") && mySlmMeasPropsWebView.IsBrowserInitialized)
            {
                mySlmMeasPropsWebView.ExecuteScriptAsync("displayReloading();setTimeout(function() {location.reload();}, 200);");
            }
        }

        /// <summary>
        /// Acts only for the meter-side measurement index with a selection. It records the dropdown
        /// header as the view model's selection and zeroes that meter's lostConnectionCounter. The
        /// lookup takes the first MeterCollection entry whose Header matches and casts it to
        /// MeterViewModel.
        /// </summary>
        private void ResetConnectionCounter(PropsIndex index)
        {
            string header = "";
            if (index == PropsIndex.SlmMeasProps && MeasConnectedMetersDropdown.SelectedValue != null)
            {
                header = MeasConnectedMetersDropdown.SelectedValue.ToString();
                viewModel.setupMgrDropDownSelection = header;

            }

            if (header != "")
            {
                MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];
                activeMeter.lostConnectionCounter = 0;
            }
        }

        /// <summary>
        /// Asks the selected meter's screen grabber to refresh by sending the meter's header
        /// through the messenger. Nothing is sent for other indices or when no meter is selected.
        /// </summary>
        private void restartLiveView(PropsIndex index)
        {
            string header = "";
            if (index == PropsIndex.SlmMeasProps && MeasConnectedMetersDropdown != null && MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedValue != null)
            {
                header = MeasConnectedMetersDropdown.SelectedValue.ToString();
            }

            if (header != "")
            {
                App.Messenger.NotifyColleagues("Update your ScreenGrabber.", header);
            }
        }

        /// <summary>
        /// Enabling always applies. Disabling only takes effect when the dropdown holds at most one
        /// meter, so with several meters the user can still switch away from a busy one.
        /// </summary>
        private void ToggleConnListItem(string head, bool enable)
        {
            // Only disable the selection box if you are in use.
            if (MeasConnectedMetersDropdown.Items.Count <= 1 || enable)
            {
                this.MeasConnectedMetersDropdown.IsEnabled = enable;
            }
        }

        /// <summary>
        /// Handles the "Currently Downloading" message, whose payload is a meter header. The
        /// overlay script runs only when that meter is the one being shown. The dropdown is toggled
        /// for every message, following the meter's DownloadingFile flag.
        /// </summary>
        private void DisableProps(string head)
        {
            string header = "";
            MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(head)).ToArray()[0];
            if (MeasConnectedMetersDropdown != null && MeasConnectedMetersDropdown.Items.Count > 0 && MeasConnectedMetersDropdown.SelectedValue != null)
            {
                header = MeasConnectedMetersDropdown.SelectedValue.ToString();
            }

            if (header == head)
            {
                string cmd = "";

                if (activeMeter.DownloadingFile)
                {
                    cmd = "displayReloading();";
                }
                else
                {
                    cmd = "hideReloading();";
                }

                // A script failure is logged together with the command text and does not propagate
                // back to the messenger sender.
                try
                {
                    mySlmMeasPropsWebView.ExecuteScriptAsync(cmd);

                }
                catch (Exception ex)
                {
                    LogFile.WriteLog(string.Format("Error: mySlmMeasPropsWebView.ExecuteScriptAsync('{0}') threw an exception: {1}", cmd, ex));
                }
            }

            if (!activeMeter.DownloadingFile)
            {
                ToggleConnListItem(head, true);
            }
            else
            {
                ToggleConnListItem(head, false);
            }
        }

        /// <summary>
        /// Counts a failed exchange against the selected meter, then lets CheckLostConnection act
        /// on the new count. Other indices and an empty selection are ignored.
        /// </summary>
        private void LostConnection(PropsIndex index)
        {
            string header = "";

            if (index == PropsIndex.SlmMeasProps && this.MeasConnectedMetersDropdown != null && this.MeasConnectedMetersDropdown.Items.Count > 0 && this.MeasConnectedMetersDropdown.SelectedValue != null)
            {
                header = this.MeasConnectedMetersDropdown.SelectedValue.ToString();
            }

            if (header != "")
            {
                MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];
                activeMeter.lostConnectionCounter++;
                activeMeter.CheckLostConnection();
            }
        }


        /// <summary>
        /// Retries until the page can run script. When a browser is initialized but its main frame
        /// is not ready, a pool thread waits 400 ms and calls again, and the Dispatcher post puts
        /// the retry back on the UI thread. A browser that is not yet initialized drops the
        /// request.
        /// </summary>
        private void ReloadPropTab(PropsIndex index)
        {
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // These flags widen the reload: a browser showing a system page reloads even when
                // the index names the other side.
                bool isSlmSys = this.mySlmMeasPropsWebView.Address.Contains("ystem");
                bool isPcSys = this.myPcMeasPropsWebView.Address.Contains("ystem");

                if (index == PropsIndex.SlmMeasProps || isSlmSys)
                {
                    if (this.mySlmMeasPropsWebView.IsBrowserInitialized)
                    {
                        if (this.mySlmMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                        {
                            // The page shows its reloading indicator, then reloads itself after
                            // 1500 ms.
                            mySlmMeasPropsWebView.ExecuteScriptAsync("displayReloading();setTimeout(function() {location.reload();}, 1500);");
                        }
                        else
                        {
                            // Re-enqueue.
                            System.Threading.ThreadPool.QueueUserWorkItem((_) =>
                            {
                                System.Threading.Thread.Sleep(400);
                                this.ReloadPropTab(index);
                            });
                        }
                    }
                }
                if (index == PropsIndex.PcMeasProps || isPcSys)
                {
                    if (this.myPcMeasPropsWebView.IsBrowserInitialized)
                    {
                        if (this.myPcMeasPropsWebView.CanExecuteJavascriptInMainFrame)
                        {
                            myPcMeasPropsWebView.ExecuteScriptAsync("displayReloading();setTimeout(function() {location.reload();}, 1500);");
                        }
                        else
                        {
                            // Re-enqueue.
                            System.Threading.ThreadPool.QueueUserWorkItem((_) =>
                            {
                                System.Threading.Thread.Sleep(400);
                                this.ReloadPropTab(index);
                            });
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Offers to reboot the selected meter. On Yes, the unsaved-changes check treats the
        /// meter's system properties as source and its measurement properties as destination, and
        /// ClickedReboot runs only if the user agrees to proceed.
        /// </summary>
        private void PromptRebootMeter()
        {
            // Because of next call, we have a delay, and in that time the "setSoftKeys" overwrites our soft keys at the bottom.
            // So add a small delay before so meter gets our soft keys rather than its own.
            MessagePump.SleepWithPump(100);

            if (this.MeasConnectedMetersDropdown.SelectedValue != null)
            {
                MessageBoxResult mbResult;
                string header = this.MeasConnectedMetersDropdown.SelectedValue.ToString();
                BaseViewModel activeMeter = MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];
                string restartMessage = LDCommon.Properties.Resources.GIDS_RESTART_METER_NOW;
                string restartTitle = LDCommon.Properties.Resources.GIDS_RESTART;
                MsgBox.DontShowList dontShow = MsgBox.DontShowList.ShowAlways;

                mbResult = MsgBox.Show(restartMessage, restartTitle, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, dontShow);
                if (mbResult == MessageBoxResult.Yes)
                {
                    string unsaved;
                    if (this.ProceedIfUnsavedChanges(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps], this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps], out unsaved))
                    {
                        ((MeterViewModel)activeMeter).ClickedReboot();
                    }
                }
            }
        }

        /// <summary>
        /// Button click to move properties from the PC to the actual Meter.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private async void ButtonClick_MoveToSlm(object sender, RoutedEventArgs e)
        {
            // With no selected meter there is no transfer target, so the click does nothing. The
            // current property type decides whether system or measurement setups are copied.
            if (this.MeasConnectedMetersDropdown.SelectedValue == null)
            {
                return;
            }

            if (this.viewModel.WhichPropertyType == PropertyType.System)
            {
                await this.MoveSysPropsToSlm();
            }
            else
            {
                await this.MoveMeasPropsToSlm();
            }
        }

        /// <summary>
        /// Copies the selected PC measurement setup to the selected meter, after checks that match
        /// the file name against the meter's kind and options.
        /// </summary>
        private async System.Threading.Tasks.Task MoveMeasPropsToSlm()
        {
            if (this.MeasConnectedMetersDropdown.SelectedValue != null)
            {
                string header = this.MeasConnectedMetersDropdown.SelectedValue.ToString();
                MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).First();

                // File names are matched by substring, so ".r", ".f", ".s" or ".h" anywhere in the
                // name selects a rule. For ".r" and ".f" files, the transfer is refused on HVM
                // meters and when TAG_OPTION_FLAGS is present with none of the mask bits set. If
                // the flags value is missing, a non-HVM meter passes.
                if (this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps].FileName.Contains(".r"))
                {
                    if (activeMeter.IsHVM || (activeMeter.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] != null &&
                        ((uint)activeMeter.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & (uint)655360) == 0))
                    {
                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_NoTransferRASettings, LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        return;
                    }
                }
                if (this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps].FileName.Contains(".f"))
                {
                    if (activeMeter.IsHVM || (activeMeter.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] != null &&
                        ((uint)activeMeter.meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & (uint)1048576) == 0))
                    {
                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_NoTransferFFTSettings, LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        return;
                    }
                }
                // The ".s" and ".h" rules are opposites: ".s" files are refused on HVM meters,
                // ".h" files on all other meters.
                if (this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps].FileName.Contains(".s") && activeMeter.IsHVM)
                {
                    MsgBox.Show(LDCommon.Properties.Resources.GIDS_NoTransferSLMSettings, LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    return;
                }
                else if (this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps].FileName.Contains(".h") && !activeMeter.IsHVM)
                {
                    MsgBox.Show(LDCommon.Properties.Resources.GIDS_NoTransferHVMSettings, LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    return;
                }

                string newFileName;
                // The user may rename the copy. A name already on the meter is accepted only when
                // the meter model is "HVM100". A false result, from a cancelled dialog or a No,
                // ends the transfer with nothing sent.
                if (this.ProceedIfUnsavedChanges(
                        source: this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps],
                        destination: this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps],
                        newName: out newFileName,
                        canRename: true,
                        duplicatesOK: activeMeter.meterModel.Model == "HVM100"))
                {
					string addy = "http://" + Loopback + ":" + Port.ToString();
					string destUrl = string.Format("{0}://{1}:{2}", activeMeter.Port == 443 ? "https" : "http", activeMeter.IpAddress, activeMeter.Port);
                    await this.viewModel.TransferPropertyFile(addy, destUrl, 
                        PropertyType.Measurement, TransferDirection.ToMeter, this.myPcMeasPropsWebView, activeMeter.ModelNumber, newFileName);

                    // The meter page reloads its tab and refresh button. Its measurement state is
                    // then marked saved, because it now holds what was just sent.
                    this.mySlmMeasPropsWebView.ExecuteScriptAsync("ReloadTab();");
                    this.mySlmMeasPropsWebView.ExecuteScriptAsync("RefreshButton();");

                    ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps]);

                    this.Cursor = System.Windows.Input.Cursors.Arrow;

                    // When the active meter has event trigger configs, a second TransferFile call
                    // follows with the new name and the PC-side file name.
                    if (this.viewModel.ActiveMeter.HasEventTriggerConfigs)
                    {
                        await this.viewModel.ActiveMeter.TransferFile(true, VerbatimTransferFileType.EventTriggers, newFileName, this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps].FileName);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the PC combo index into a meter type, using the item order fixed in the
        /// constructor. An index of -1, or any other unlisted index, falls back to Solo.
        /// </summary>
        private MeterType GetMeterTypeFromPCCombo()
        {
            switch (this.MeasFilesOnPcComboBox.SelectedIndex)
            {
                case 0: return MeterType.Spark8xx;
                case 1: return MeterType.Solo;
                case 2: return MeterType.Blaze;
                case 3: return MeterType.BlazeSE;
                case 4: return MeterType.HVM200;
                case 5: return MeterType.HVM100;
                default: return MeterType.Solo;  // last setting was System config.
            }
        }

        /// <summary>
        /// Button click to move properties to the PC.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private async void ButtonClick_MoveToPc(object sender, RoutedEventArgs e)
        {
            if (this.MeasConnectedMetersDropdown.SelectedValue == null)
            {
                return;
            }

            if (this.viewModel.WhichPropertyType == PropertyType.System)
            {
                await this.MoveSysPropsToPc();
            }
            else
            {
                await this.MoveMeasPropsToPc();
            }
        }

        /// <summary>
        /// Copies the meter's measurement setup to the PC. The transferable flag gates the copy,
        /// and when it is false the empty-setup message is shown instead. With an empty dropdown
        /// nothing happens.
        /// </summary>
        private async System.Threading.Tasks.Task MoveMeasPropsToPc()
        {
            if (this.MeasConnectedMetersDropdown.Items.Count > 0)
            {
                if (transferable)
                {
                    string header = MeasConnectedMetersDropdown.SelectedValue.ToString();
                    MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];
                    string newFileName;
                    if (this.ProceedIfUnsavedChanges(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps], this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps], out newFileName, canRename: true))
                    {
                        string srcUrl = string.Format("{0}://{1}:{2}", activeMeter.Port == 443 ? "https" : "http", activeMeter.IpAddress, activeMeter.Port);
                        string destUrl = "http://" + Loopback + ":" + Port.ToString();
                        // The view model is tied to the PC combo's meter type. When the meter's
                        // own type differs, the view model is switched to it for the transfer and
                        // switched back afterwards.
                        var oldType = this.GetMeterTypeFromPCCombo();
                        var newType = activeMeter.meterModel.MeterType;
                        if (oldType != newType)
                        {
                            this.viewModel.SwitchDirectToMeterType(newType);
                        }
                        await this.viewModel.TransferPropertyFile(srcUrl, destUrl, PropertyType.Measurement, TransferDirection.ToPc, this.myPcMeasPropsWebView, 
                            "831", newFileName);
                        if (oldType != newType)
                        {
                            this.viewModel.SwitchDirectToMeterType(oldType);
                        }
                        
                        this.myPcMeasPropsWebView.ExecuteScriptAsync("RefreshButton();");
                        ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.PcMeasProps]);
                        this.Cursor = Cursors.Arrow;

                        // Event trigger configs follow, with the meter-side file name and the new
                        // PC name.
                        if (this.viewModel.ActiveMeter.HasEventTriggerConfigs)
                        {
                            await this.viewModel.ActiveMeter.TransferFile(false, VerbatimTransferFileType.EventTriggers, this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps].FileName, newFileName);
                        }
                    }
                }
                else
                {
                    MsgBox.Show(LDCommon.Properties.Resources.GIDS_EMPTY_SETUP, LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways); // "Empty setup file"
                }
            }
        }


        /// <summary>
        /// Copies the PC system setup to the meter. No rename is offered, so the out value stays
        /// null, and null is what TransferPropertyFile receives as the name. The clash check
        /// therefore compares the source file name against the meter's list.
        /// </summary>
        private async System.Threading.Tasks.Task MoveSysPropsToSlm()
        {
            string unsavedChanges;
            string header = this.MeasConnectedMetersDropdown.SelectedValue.ToString();  // view model
            MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];

            if (this.ProceedIfUnsavedChanges(source: this.viewModel.PropertiesObjects[(byte)PropsIndex.PcSysProps], destination: this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps], newName: out unsavedChanges))
            {
                string addy = "http://" + Loopback + ":" + Port.ToString();
                string destUrl = string.Format("{0}://{1}:{2}", activeMeter.Port == 443 ? "https" : "http", activeMeter.IpAddress,
                    activeMeter.Port);
                await this.viewModel.TransferPropertyFile(addy, destUrl, PropertyType.System, TransferDirection.ToMeter, this.myPcMeasPropsWebView, activeMeter.ModelNumber, null);

                // After sending, the meter page is told to latch its System settings and is
                // reloaded while ignoring the cache. The meter's system state is then marked
                // saved.
                this.mySlmMeasPropsWebView.ExecuteScriptAsync("LatchWhich['System'] = 1; cmdLatchSettings();");
                this.mySlmMeasPropsWebView.Reload(true);
                ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps]);
                this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Copies the meter's system setup to the PC under a name the user chooses.
        /// </summary>
        private async System.Threading.Tasks.Task MoveSysPropsToPc()
        {
            string header = this.MeasConnectedMetersDropdown.SelectedValue.ToString();  // view model
            MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(header)).ToArray()[0];
            string newFileName;

            if (this.ProceedIfUnsavedChanges(source: this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps], destination: this.viewModel.PropertiesObjects[(byte)PropsIndex.PcSysProps], newName: out newFileName, canRename: true))
            {
                string srcUrl = string.Format("{0}://{1}:{2}", activeMeter.Port == 443 ? "https" : "http", activeMeter.IpAddress,
                    activeMeter.Port);
                string destUrl = "http://" + Loopback + ":" + Port.ToString();
                await this.viewModel.TransferPropertyFile(srcUrl, destUrl, PropertyType.System, TransferDirection.ToPc, this.myPcMeasPropsWebView, "831", newFileName);

                this.myPcMeasPropsWebView.ExecuteScriptAsync("RefreshButton();");
                ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.PcSysProps]);
                this.Cursor = Cursors.Arrow;
            }
        }


        /// <summary>
        /// Determines what to do if there are unsaved changes on source or destination, after confirming with the user.
        /// Returns true if transfer can proceed, or false if it should not.
        /// </summary>
        /// <param name="source">source.</param>
        /// <param name="destination">destination.</param>
        /// <param name="canRename">If true, the user is asked for the destination file name.</param>        
        /// <returns> true if it is OK to proceed with transfer; false otherwise</returns>
        private bool ProceedIfUnsavedChanges(PropertyState source, PropertyState destination, out string newName, bool canRename = false, bool duplicatesOK = false)
        {
            // newName starts as null and stays null unless the name dialog sets it, so callers
            // that pass canRename false always get null back.
            newName = null;
            // Builds a numbered message. Each problem found appends "n. " and its text, advances
            // the counter and is separated from the previous item by a blank line. Example: source
            // and destination both changed gives "1. <unsaved>", a blank line, "2. <will be
            // lost>", with numMsgLines at 3.
            int numMsgLines = 1;
            string unsaved = "";
            string destSide = destination.Manager == PropertyState.ManagerType.PC ? "PC" : "Meter";
            string sourceSide = source.Manager == PropertyState.ManagerType.PC ? "PC" : "Meter";

            if (source.CurrentState == PropertyState.State.Changed)
            {
                unsaved += numMsgLines + ". ";
                unsaved += string.Format(LDCommon.Properties.Resources.GIDS_SETUPMGR_UNSAVED_CHANGES, sourceSide, destSide);
                ++numMsgLines;
            }
            if (destination.CurrentState == PropertyState.State.Changed)
            {
                if (numMsgLines > 1)
                {
                    unsaved += Environment.NewLine + Environment.NewLine + numMsgLines + ". ";
                }
                else
                {
                    unsaved += numMsgLines + ". ";
                }
                unsaved += string.Format(LDCommon.Properties.Resources.GIDS_SETUPMGR_UNSAVED_WILL_BE_LOST, destSide);
                ++numMsgLines;
            }

            // Snapshots the message so each pass of the loop starts from the unsaved-changes part
            // only, and clash text from a previous pass is not repeated.
            bool fileExists = false;
            string sourceName = source.FileName;
            int savedMsgLines = numMsgLines;
            string savedUnsaved = unsaved;
            do
            {
                numMsgLines = savedMsgLines;
                unsaved = savedUnsaved;
                fileExists = false;
                if (canRename)
                {
                    // A source named "Active" gets an extension from the current meter settings'
                    // nMode: 0 adds ".s", 1 adds ".r" and 2 adds ".f". A missing nMode counts as
                    // 0, and any other value adds nothing.
                    if (sourceName == "Active")
                    {
                        switch ((int?)this.currentMeterSettings.Status["nMode"] ?? 0)
                        {
                            case 0: sourceName += ".s"; break;
                            case 1: sourceName += ".r"; break;
                            case 2: sourceName += ".f"; break;
                        }
                    }
                    // Cancelling the name dialog aborts the transfer. The suggested name is the
                    // previous pass's choice, else the source name, else "SysProp.sp".
                    if (!NewNameDlg.ShowDialog(newName ?? sourceName ?? "SysProp.sp", Application.Current.MainWindow, 10, ref newName))
                    {
                        return false;
                    }
                }

                // A clash means the chosen name, or the source name when none was chosen, equals
                // an entry in the destination's file list. A null file list never clashes.
                if (destination.FileList != null)
                {
                    for (int i = 0; i < destination.FileList.Length; i++)
                    {
                        if ((newName ?? source.FileName) == destination.FileList[i])
                        {
                            fileExists = true;
                            break;
                        }
                    }
                }

                if (fileExists && !duplicatesOK)
                {
                    if (numMsgLines > 1)
                    {
                        unsaved += Environment.NewLine + Environment.NewLine + numMsgLines + ". ";
                    }
                    else
                    {
                        unsaved += numMsgLines + ". ";
                    }
                    unsaved += string.Format(LDCommon.Properties.Resources.GIDS_SETUPMGR_FILE_ALREADY_EXISTS, destSide);
                    ++numMsgLines;
                }
                #region display unsaved changes dialog box
                // When there is anything to report, the user decides: Yes marks the source saved
                // and proceeds, No stops. With nothing to report, the method reaches the end and
                // returns true without asking.
                if (unsaved != "")
                {
                    // A single item leaves numMsgLines at 2, so its leading "1. " is removed: "1.
                    // <text>" becomes "<text>". With two or more items the numbers stay.
                    if (numMsgLines <= 2)
                    {
                        unsaved = unsaved.Remove(unsaved.IndexOf("1. "), 3);
                    }

                    unsaved += Environment.NewLine + Environment.NewLine + LDCommon.Properties.Resources.GIDS_SETUPMGR_PROCEED;

                    MessageBoxResult mbResult;
                    MsgBox.DontShowList dontShow = MsgBox.DontShowList.ShowAlways;

                    mbResult = MsgBox.Show(unsaved, LDCommon.Properties.Resources.GIDS_PROCEED, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, dontShow);
                    if (mbResult == MessageBoxResult.Yes)
                    {
                        source.CurrentState = PropertyState.State.Saved;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                #endregion

            } while ((fileExists && !duplicatesOK) && canRename);


            return true;
        }

        /// <summary>
        /// Null whenever the DataContext is not a ConfigManagerViewModel. Some methods check for
        /// that; others assume it is set.
        /// </summary>
        public ConfigManagerViewModel viewModel
        {
            get { return this.DataContext as ConfigManagerViewModel; }
        }

        /// <summary>
        /// Set once the PC browser finishes a load and the color theme has been applied; nothing
        /// here clears it.
        /// </summary>
        public bool PcPropsLoaded { get; private set; } = false;

        /// <summary>
        /// Stops the user switching to a meter that is downloading: a message is shown and the
        /// selection reverts to the last accepted index. That index is -1, meaning no selection,
        /// before any choice is made. Otherwise the header becomes the view model's selection, and
        /// the box name is passed on so the user-pick path runs.
        /// </summary>
        private void ConfigsComboBox_DropDownClosed(object sender, EventArgs e)
        {
            ComboBox box = sender as ComboBox;
            string objectName = box.Name;

            if (MainWindow.mainWindowViewModel.MeterCollection != null && MainWindow.mainWindowViewModel.MeterCollection.Count > 0 &&
                MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(box.SelectedValue)).Count() > 0)
            {
                MeterViewModel activeMeter = (MeterViewModel)MainWindow.mainWindowViewModel.MeterCollection.Where<BaseViewModel>(x => x.Header.Equals(box.SelectedValue)).ToArray()[0];

                if (activeMeter != null && activeMeter.DownloadingFile)
                {
                    string unavailable = LDCommon.Properties.Resources.GIDS_NA_DOWLOADING;  // "selection unavailable while performing other tasks"
                    string title2 = "";
                    MsgBox.DontShowList dontShow = MsgBox.DontShowList.ShowAlways;
                    MsgBox.Show(unavailable, title2, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, dontShow);

                    box.SelectedIndex = this.lastMeterSelected;
                    return;
                }
                else
                    viewModel.setupMgrDropDownSelection = activeMeter.Header;
            }
            this.lastMeterSelected = box.SelectedIndex;
            this.SetupManagerSelectMeterToShow(objectName);
        }

        /// <summary>
        /// Index last accepted by ConfigsComboBox_DropDownClosed, used to undo a refused selection.
        /// </summary>
        private int lastMeterSelected = -1;
        /// <summary>
        /// Meter whose pages the meter browser shows, or null when no meter is shown.
        /// SwitchToSys_Click and SwitchToMeasView build meter URLs only while it is set.
        /// </summary>
        private MeterViewModel m_selectedMeterVM = null;

        /// <summary>
        /// Central selection routine. Called with the dropdown's name, it takes the user's pick as
        /// it is. Called with any other name, it chooses: the only meter, the previously shown
        /// meter if still listed, or else the last entry. sameMeter becomes true only on that
        /// automatic path when the chosen name equals the one shown before, and then nothing
        /// reloads.
        /// </summary>
        private void SetupManagerSelectMeterToShow(string cbName ="")
        {
            bool proceedWithSwitch = true;
            string meterName = string.Empty;
            bool sameMeter = false;

            // be careful when commenting out lastSelectedMeterName = meterName;
            if (cbName == "MeasConnectedMetersDropdown")
            {
                meterName = (string)MeasConnectedMetersDropdown.SelectedValue;
                lastSelectedMeterName = meterName;
            }
            else
            {
                if (MeasConnectedMetersDropdown.Items.Count == 1)
                {
                    this.MeasConnectedMetersDropdown.SelectedIndex = 0;
                }
                else if (MeasConnectedMetersDropdown.Items.Count > 1)
                {
                    // The search leaves i at the position of the matching name, which becomes the
                    // new selection.
                    int i = 0;

                    // Try to restore the last selected connected metername if it is in the connected list.
                    foreach (string mtrName in MeasConnectedMetersDropdown.Items)
                    {
                        if (mtrName == lastSelectedMeterName)
                        {
                            sameMeter = true;
                            break;
                        }

                        ++i;
                    }

                    if (sameMeter)
                    {
                        this.MeasConnectedMetersDropdown.SelectedIndex = i;
                    }
                    else
                    {
                        // Newly connected meter, select it, and reset the Setup Manager tabs.
                        this.MeasConnectedMetersDropdown.SelectedIndex = this.MeasConnectedMetersDropdown.Items.Count - 1;
                        // Resetting both meter-side states drops unsaved marks that belonged to
                        // the previously shown meter.
                        ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps]);
                        ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps]);
                    }
                }

                meterName = (string)MeasConnectedMetersDropdown.SelectedValue;

                if (lastSelectedMeterName == meterName)
                {
                    sameMeter = true;
                }
                lastSelectedMeterName = meterName;
            }
            // ActiveMeter and TransferPropertyFile look the chosen meter up under this name.
            viewModel.SelectedMeterHeader = meterName;

            // Only the shown meter keeps receiving status updates, and every other meter in the
            // collection is suspended. A null meterName suspends them all.
            foreach (MeterViewModel meter in MainWindow.mainWindowViewModel.MeterCollection.OfType<MeterViewModel>())
            {
                if (meterName == meter.Header)
                {
                    meter.SuspendStatus = false;
                }
                else
                {
                    meter.SuspendStatus = true;
                }
            }

            if (!sameMeter)
            {
                if (MeasConnectedMetersDropdown.Items.Count > 0)
                {
                    // Automatic selection skips the unsaved-changes prompt, while a user pick asks
                    // first.
                    if (string.IsNullOrEmpty(cbName))
                    {
                        proceedWithSwitch = true;
                    }
                    else
                    {
                        proceedWithSwitch = this.SwitchIfUnsavedChanges(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps]);
                    }
                    if (proceedWithSwitch == true)
                    {
                        // Reset the Slm meter's commsetting screen as the meter is now different.
                        ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps]);

                        if (meterName != null)
                        {
                            // Pairs each entry with its position, so SetupSelectedMeterIndex is
                            // the index within MeterCollection, which can also hold entries that
                            // are not MeterViewModel.
                            var selected = MainWindow.mainWindowViewModel.MeterCollection
                                    .Select((value, index) => new
                                    {
                                        value,
                                        index
                                    })
                                    .FirstOrDefault(pair => pair.value is MeterViewModel && pair.value.Header == meterName);

                            if (selected != null)
                            {
                                String redirUrl = "";
                                MeterViewModel meterSelectedInDropDown = selected.value as MeterViewModel;
                                String g4Url = "/" + Core.Lang.Language;
                                m_selectedMeterVM = selected.value as MeterViewModel;

                                MainWindow.mainWindowViewModel.SetupSelectedMeterIndex = selected.index;
                                lblMetersConnected.Text = "Connecting...";

                                // Binds the shared settings mount to this meter, so StatusUpdated
                                // and the nMode lookup in ProceedIfUnsavedChanges now follow the
                                // new meter.
                                this.currentMeterSettings.MapSettings(meterSelectedInDropDown.JsSettingsMount);

                                // Base URL for the meter, ending in a slash; port 443 selects
                                // https.
                                redirUrl = string.Format("{0}://{1}:{2}/", meterSelectedInDropDown.Port == 443 ? "https" : "http", meterSelectedInDropDown.IpAddress, meterSelectedInDropDown.Port);
                                // Chooses the measurement page in this order. An 831C model gets
                                // the SetupMgr tab of Awesome.html. Otherwise, an HLDVersion below
                                // "2.313" gets the root index.html, an HVM model gets the
                                // streaming page, and everything else gets Awesome.html.
                                // HLDVersion is compared as a string, so "2.3" counts as older
                                // than "2.313".
                                if (this.viewModel.WhichPropertyType == PropertyType.Measurement)
                                {
                                    if (meterSelectedInDropDown.meterModel.Is831C())
                                    {
                                        g4Url += "/Awesome.html?tbName=SetupMgr&Settings&meter&g4=true&" + meterSelectedInDropDown.meterModel.Model;
                                    }
                                    else if (viewModel.ActiveMeter.HLDVersion.CompareTo("2.313") < 0)
                                    {
                                        g4Url = "/index.html?tbName=SetupMgr&Settings&meter&g4=true&" + m_selectedMeterVM.ModelNumber;
                                    }
                                    else if (meterSelectedInDropDown.meterModel.IsHVM())
                                    {
                                        g4Url = g4Url + "/HVM/StreamingData.html?tb=6&Settings&meter&g4=true&" + meterSelectedInDropDown.meterModel.Model;
                                    }
                                    else
                                    {
                                        g4Url += "/Awesome.html?tbName=SetupMgr&Settings&meter&g4=true&" + meterSelectedInDropDown.meterModel.Model;
                                    }
                                    // Assigning an unchanged Address raises no property change, so
                                    // when the URL is the same the page is reloaded instead.
                                    if (mySlmMeasPropsWebView.Address == redirUrl + g4Url)
                                    {
                                        mySlmMeasPropsWebView.Reload();
                                    }
                                    else
                                    {
                                        mySlmMeasPropsWebView.Address = redirUrl + g4Url;
                                    }
                                }
                                else
                                {
                                    // In the system view, 831C models and current firmware open
                                    // the Power tab of Awesome.html. Older firmware opens
                                    // index.html in system mode, with the PC model string
                                    // appended.
                                    if (meterSelectedInDropDown.meterModel.Is831C())
                                    {
                                        g4Url = g4Url + "/Awesome.html?tbName=Power&system&meter&g4=true&" + meterSelectedInDropDown.meterModel.Model;
                                    }
                                    else if (viewModel.ActiveMeter.HLDVersion.CompareTo("2.313") < 0)
                                    {
                                        g4Url = "/index.html?system&meter&g4=true&" + m_pcSelectedModel;
                                    }
                                    else
                                    {
                                        g4Url = g4Url + "/Awesome.html?tbName=Power&system&meter&g4=true&" + meterSelectedInDropDown.meterModel.Model;
                                    }
                                    if (mySlmMeasPropsWebView.Address == redirUrl + g4Url)
                                    {
                                        mySlmMeasPropsWebView.Reload();
                                    }
                                    else
                                    {
                                        mySlmMeasPropsWebView.Address = redirUrl + g4Url;
                                    }
                                }
                                // Remembers the meter's model, so later PC-side URLs match it.
                                m_pcSelectedModel = meterSelectedInDropDown.meterModel.Model;

                                // Set PC combo box to match selected meter
                                if (meterSelectedInDropDown.meterModel.Model.Contains("831C"))
                                {
                                    // The checks run in this order because "831C" contains "831"
                                    // and "LxT SE" contains "LxT". A model that matches none of
                                    // them leaves the combo unchanged.
                                    MeasFilesOnPcComboBox.SelectedIndex = 0;
                                }
                                else if (meterSelectedInDropDown.meterModel.Model.Contains("831"))
                                {
                                    MeasFilesOnPcComboBox.SelectedIndex = 1;
                                }
                                else if (meterSelectedInDropDown.meterModel.Model.Contains("LxT SE"))
                                {
                                    MeasFilesOnPcComboBox.SelectedIndex = 3;
                                }
                                else if (meterSelectedInDropDown.meterModel.Model.Contains("LxT"))
                                {
                                    MeasFilesOnPcComboBox.SelectedIndex = 2;
                                }
                                else if (meterSelectedInDropDown.meterModel.IsHVM200())
                                {
                                    MeasFilesOnPcComboBox.SelectedIndex = 4;
                                }
                                else if (meterSelectedInDropDown.meterModel.IsHVM100())
                                {
                                    MeasFilesOnPcComboBox.SelectedIndex = 5;
                                }

                                // Reuses the combo handler to save the new index and move the PC
                                // browser to the matching page. The handler does nothing while the
                                // PC browser cannot run script.
                                this.MeasFilesOnPcComboBox_DropDownClosed(this, null);
                            }

                            // Set even when no collection entry matched the name.
                            MainWindow.SetupManager.MetersConnected = true;
                        }
                    }
                }
                else
                {
                    // With no meters listed, the view is marked disconnected, shows the blank page
                    // and the no-meter message, forgets the shown meter and marks both meter-side
                    // states saved.
                    MainWindow.SetupManager.MetersConnected = false;
                    mySlmMeasPropsWebView.Address = "http://" + Loopback + ":" + Port.ToString() + "/BlankScreen.html";
                    lblMetersConnected.Text = LDCommon.Properties.Resources.GIDS_NO_METERS_CONNECTED_SELECTED;
                    m_selectedMeterVM = null;
                    ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmMeasProps]);
                    ResetState(this.viewModel.PropertiesObjects[(byte)PropsIndex.SlmSysProps]);
                }
            }
        }

        /// <summary>
        /// Returns script text that, when run in a page, sends one asynchronous GET to the meter's
        /// startSecureSession endpoint. The password is URL-escaped, and a null password becomes
        /// empty. The URL is embedded through JSON serialization, which gives a quoted and escaped
        /// script string literal. The ready-state handler does nothing with the reply.
        /// </summary>
        public string getSessionString(String protocol, String ip, int port, String pass, String newLoc)
        {
            String sessUrl = string.Format("{0}://{1}:{2}/sdk?func=startSecureSession&password={3}", protocol, ip, port, Uri.EscapeDataString(pass ?? string.Empty));

            return (@"var xmlhttp = new XMLHttpRequest();
									xmlhttp.onreadystatechange = function() {
										if (xmlhttp.readyState == 4 && xmlhttp.status == 200) {

										}
									}
									xmlhttp.open('GET', " + JsonConvert.SerializeObject(sessUrl) + @", true);
									xmlhttp.send();");
        }

        /// <summary>
        /// Uses the main window's selected meter, not the dropdown, for scheme, address, port and
        /// password, and runs the request script in the given browser. Nothing happens when no
        /// meter is selected.
        /// </summary>
        private void getSecureSession(ChromiumWebBrowser wb)
        {
            BaseViewModel activeMeter = MainWindow.mainWindowViewModel.SelectedMeter;
            if (activeMeter != null)
            {
                string newLocation = "/Awesome.html";
                int i = wb.Address.IndexOf('?');

                if (i > 0 && wb.Address.Length > i)
                {
                    newLocation += wb.Address.Substring(i);
                }

                string s = getSessionString(activeMeter.Port == 443 ? "https" : "http", activeMeter.IpAddress, activeMeter.Port, activeMeter.Password, newLocation);

                wb.ExecuteScriptAsync(s);
            }
        }

        /// <summary>
        /// Re-sends a GET on a page-global xmlhttp, which must already exist in the page, for
        /// instance from the getSessionString script. The connection string is embedded as a JSON
        /// string literal.
        /// </summary>
        public void InitEventHandler(object sender, object e, string connString)
        {

            ((ChromiumWebBrowser)sender).ExecuteScriptAsync("xmlhttp.open('GET'," + JsonConvert.SerializeObject(connString) + ",true); xmlhttp.send();");
        }

        /// <summary>
        /// Only the meter-side state is checked. Unchanged settings allow the switch without
        /// asking; otherwise the user's Yes or No decides.
        /// </summary>
        private bool SwitchIfUnsavedChanges(PropertyState meter)
        {
            string unsaved = "";
            if (meter.CurrentState == PropertyState.State.Changed)
            {
                unsaved += string.Format(LDCommon.Properties.Resources.GIDS_SETUPMGR_UNSAVED_WILL_BE_LOST, "meter");
            }

            if (unsaved != "")
            {
                unsaved = unsaved + Environment.NewLine + Environment.NewLine + LDCommon.Properties.Resources.GIDS_SETUPMGR_SWITCH;

                MessageBoxResult mbResult;
                MsgBox.DontShowList dontShow = MsgBox.DontShowList.ShowAlways;

                mbResult = MsgBox.Show(unsaved, LDCommon.Properties.Resources.GIDS_PROCEED, MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, System.Windows.WindowStyle.None, dontShow);
                if (mbResult == MessageBoxResult.Yes)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Marking a side saved suppresses the unsaved-changes prompts for it until the page
        /// reports a change again.
        /// </summary>
        private void ResetState(PropertyState propertiesManager)
        {
            propertiesManager.CurrentState = PropertyState.State.Saved;
        }

        /// <summary>
        /// The page resumes run-state polling only if it had been paused, so repeated focus events
        /// do not start extra polls. Nothing is sent before the browser is initialized.
        /// </summary>
        public void mainGotFocus()
        {
            string js = "if (PauseGetRunState == true) {PauseGetRunState = false; getRunningState(emptyFun, 1);} console.log('Trying to start Timers');";
            if (this.mySlmMeasPropsWebView.IsBrowserInitialized)
            {
                this.mySlmMeasPropsWebView.ExecuteScriptAsync(js);
            }
        }

        /// <summary>
        /// Sets the page flag that pauses its run-state polling; the flag is cleared again by
        /// mainGotFocus.
        /// </summary>
        public void mainLostFocus()
        {
            string js = "PauseGetRunState = true; console.log('stop Timers');";

            if (this.mySlmMeasPropsWebView.IsBrowserInitialized)
            {
                this.mySlmMeasPropsWebView.ExecuteScriptAsync(js);
            }
        }

        /// <summary>
        /// After a main window resize, a one-shot timer calls ZoomBrowserWindows once, 100 ms
        /// later, on a thread-pool thread, and the shared flag is cleared. Any other size change
        /// calls it at once.
        /// </summary>
        private void CfgMgrWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (MainWindow.MainWindowSizeChanged)
            {
                delayedMethodTimer = new System.Threading.Timer((obj) => // start timer
                {
                    ZoomBrowserWindows();
                }, null, 100, System.Threading.Timeout.Infinite);

                MainWindow.MainWindowSizeChanged = false;
            }
            else
            {
                ZoomBrowserWindows();
            }
        }

        /// <summary>
        /// The static reference keeps the one-shot timer alive until it fires; each later resize
        /// replaces it.
        /// </summary>
        private static System.Threading.Timer delayedMethodTimer; // see above

        private void ZoomBrowserWindows()
        {
        }

        /// <summary>
        /// Model string shared by the PC and meter URL builders. setSelectedModel and the meter
        /// selection keep it in step with the PC combo.
        /// </summary>
        private string m_pcSelectedModel = "831";

        private bool inActiveSetup = true;

        /// <summary>
        /// Gates MoveMeasPropsToPc; when false, the empty-setup message is shown instead of a
        /// transfer.
        /// </summary>
        public bool transferable = true;

        /// <summary>
        /// Indices outside 0 to 5 leave the model unchanged. The two HVM indices force the
        /// measurement view and hide both switch buttons. The other branches never show the buttons
        /// again; MeasFilesOnPcComboBox_DropDownClosed does that before calling here.
        /// </summary>
        private void setSelectedModel()
        {
            if (MeasFilesOnPcComboBox.SelectedIndex == 0)   // 831C
            {
                m_pcSelectedModel = "831C";
            }
            else if (MeasFilesOnPcComboBox.SelectedIndex == 1) // 831
            {
                m_pcSelectedModel = "831";
            }
            else if (MeasFilesOnPcComboBox.SelectedIndex == 2) // LxT
            {
                m_pcSelectedModel = "LxT";
            }
            else if (MeasFilesOnPcComboBox.SelectedIndex == 3) // LxT SE
            {
                m_pcSelectedModel = "LxT SE";
            }
            else if (MeasFilesOnPcComboBox.SelectedIndex == 4) // HVM200
            {
                m_pcSelectedModel = "HVM200";
                if (this.viewModel != null) this.viewModel.WhichPropertyType = PropertyType.Measurement;
                this.SwitchToSysBtn.Visibility = Visibility.Hidden;
                this.SwitchToMeasBtn.Visibility = Visibility.Hidden;

            }
            else if (MeasFilesOnPcComboBox.SelectedIndex == 5) // HVM100
            {
                m_pcSelectedModel = "HVM100";
                if (this.viewModel != null) this.viewModel.WhichPropertyType = PropertyType.Measurement;
                this.SwitchToSysBtn.Visibility = Visibility.Hidden;
                this.SwitchToMeasBtn.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Acts only when the PC page can run script; a choice made earlier is applied later by the
        /// browser-initialized handler. It shows both switch buttons and saves the index for the
        /// next start, then setSelectedModel hides the buttons again for HVM indices, so this order
        /// matters.
        /// </summary>
        private void MeasFilesOnPcComboBox_DropDownClosed(object sender, EventArgs e)
        {
            if (this.myPcMeasPropsWebView != null && this.myPcMeasPropsWebView.IsBrowserInitialized && this.myPcMeasPropsWebView.CanExecuteJavascriptInMainFrame)
            {
                SwitchToSysBtn.Visibility = Visibility.Visible;
                SwitchToMeasBtn.Visibility = Visibility.Visible;
                RegistryAccess.Set<int>(string.Empty, "LastSelectedMeterType", this.MeasFilesOnPcComboBox.SelectedIndex);

                // HVM entries force the measurement view, and navigate there, before the page
                // script below runs.
                if (this.MeasFilesOnPcComboBox.SelectedIndex == 5 || this.MeasFilesOnPcComboBox.SelectedIndex == 4)
                {
                    if (this.viewModel != null && this.viewModel.WhichPropertyType != PropertyType.Measurement)
                    {
                        this.viewModel.WhichPropertyType = PropertyType.Measurement;
                        SwitchToMeasView();
                    }
                }

                this.setSelectedModel();  // Make sure that value changed in subroutine

                // Navigation happens inside the page through location.href followed by
                // ClearCache(). The measurement view picks the streaming page for HVM models and
                // Awesome.html otherwise; the system view always opens the SetupMgr system page.
                if (this.viewModel.WhichPropertyType == PropertyType.Measurement)
                {
                    if (m_pcSelectedModel == "831C")
                    {
                        this.myPcMeasPropsWebView.ExecuteScriptAsync(string.Format("location.href = '/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&g4=true&{0}'; ClearCache();", m_pcSelectedModel));
                    }
                    else if (m_pcSelectedModel == "HVM200" || m_pcSelectedModel == "HVM100")
                    {
                        this.myPcMeasPropsWebView.ExecuteScriptAsync(string.Format("location.href = '/" + Core.Lang.Language + "/HVM/StreamingData.html?tb=6&Settings&g4=true&{0}'; ClearCache();", m_pcSelectedModel));
                    }
                    else
                    {
                        this.myPcMeasPropsWebView.ExecuteScriptAsync(string.Format("location.href = '/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&g4=true&{0}'; ClearCache();", m_pcSelectedModel));
                    }
                    return;
                }
                else
                {
                    if (m_pcSelectedModel == "831C")
                    {
                        this.myPcMeasPropsWebView.ExecuteScriptAsync(string.Format("location.href = '/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&system&g4=true&{0}'; ClearCache();", m_pcSelectedModel));
                    }
                    else
                    {
                        this.myPcMeasPropsWebView.ExecuteScriptAsync(string.Format("location.href = '/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&system&g4=true&{0}'; ClearCache();", m_pcSelectedModel));
                    }
                }
                if (m_pcSelectedModel == "HVM200" || m_pcSelectedModel == "HVM100")
                {
                    myPcMeasPropsWebView.ExecuteScriptAsync("console.error('From G4: In the wrong place!!!!!!!!!!!') as an HVM.");
                }

            }
        }

        /// <summary>
        /// When a load finishes, applies the app's color theme to the page and marks the PC side as
        /// loaded. Failures are logged with the exception message only.
        /// </summary>
        private void myPcMeasPropsWebView_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                ChromiumWebBrowser wb = sender as ChromiumWebBrowser;
                if (wb != null)
                {
                    try
                    {
                        App.SetHtmlColorTheme(wb);
                        this.PcPropsLoaded = true;
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog("Exception occurred in myPcMeasPropsWebView_LoadingStateChanged(). " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Applies the same theme step to the meter browser, without any loaded flag.
        /// </summary>
        private void mySlmMeasPropsWebView_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading)
            {
                if (sender is ChromiumWebBrowser wb)
                {
                    try
                    {
                        App.SetHtmlColorTheme(wb);
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog("Exception occurred in mySlmMeasPropsWebView_LoadingStateChanged(). " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The PC browser's first navigation happens here: once it reports initialized, the model
        /// is read from the combo and the measurement page for it is opened.
        /// </summary>
        private void myPcMeasPropsWebView_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool b && b)
            {

                this.setSelectedModel();  // Make sure that value changed in subroutine
                this.SwitchToMeasView();
            }
        }

        private void mySlmMeasPropsWebView_IsBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Switches both browsers to system setups and flips the button states. The meter browser
        /// is redirected only when a meter is connected and shown. Old firmware gets index.html,
        /// HVM meters get the streaming page, and others get the Power tab of Awesome.html, with
        /// the PC model string in the URL. An HVM meter already on an HVM page is left alone.
        /// </summary>
        private void SwitchToSys_Click(object sender, RoutedEventArgs e)
        {
            if (this.viewModel != null)
            {
                this.SwitchToMeasBtn.IsEnabled = true;
                this.SwitchToSysBtn.IsEnabled = false;
                this.viewModel.WhichPropertyType = PropertyType.System;
                if (this.myPcMeasPropsWebView != null && myPcMeasPropsWebView.IsBrowserInitialized)
                {
                    this.myPcMeasPropsWebView.Address = "http://" + Loopback + ":" + Port + "/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&system&g4=true&" + m_pcSelectedModel;
                }


                if (this.viewModel.MetersConnected && m_selectedMeterVM != null && this.mySlmMeasPropsWebView != null && mySlmMeasPropsWebView.IsBrowserInitialized)
                {
                    string addy = m_selectedMeterVM.BaseUrl + "/" + Core.Lang.Language + "/Awesome.html?tbName=Power&system&meter&g4=true&" + m_pcSelectedModel;
                    if (viewModel.ActiveMeter.HLDVersion.CompareTo("2.313") < 0)
                    {
                        addy = m_selectedMeterVM.BaseUrl + "/index.html?system&meter&g4=true&" + m_pcSelectedModel;
                    }
                    else if (m_selectedMeterVM.IsHVM)
                    {
                        addy = m_selectedMeterVM.BaseUrl + "/" + Core.Lang.Language + "/HVM/StreamingData.html?tb=6&Settings&g4=true&" + m_pcSelectedModel;
                        if (this.mySlmMeasPropsWebView.Address.Contains("HVM"))
                        {
                            return;
                        }
                    }
                    this.mySlmMeasPropsWebView.Address = addy;
                }
            }
        }

        /// <summary>
        /// Puts both browsers in measurement mode. The PC page follows m_pcSelectedModel. The meter
        /// page follows the meter's firmware version, its HVM flag and its model number, and is
        /// only changed while a meter is connected and shown.
        /// </summary>
        private void SwitchToMeasView()
        {
            if (this.viewModel != null)
            {
                this.viewModel.WhichPropertyType = PropertyType.Measurement;
                if (this.myPcMeasPropsWebView != null && myPcMeasPropsWebView.IsBrowserInitialized)
                {
                    string addy = "http://" + Loopback + ":" + Port.ToString();

                    if (m_pcSelectedModel == "831C")
                    {
                        addy += "/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&g4=true&" + m_pcSelectedModel;
                    }
                    else if (m_pcSelectedModel == "HVM200" || m_pcSelectedModel == "HVM100")
                    {
                        addy += "/" + Core.Lang.Language + "/HVM/StreamingData.html?tb=6&Settings&g4=true&" + m_pcSelectedModel;
                    }
                    else
                    {
                        addy += "/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&g4=true&" + m_pcSelectedModel;
                    }
                    this.myPcMeasPropsWebView.Address = addy;
                }

                if (this.viewModel.MetersConnected && m_selectedMeterVM != null && this.mySlmMeasPropsWebView != null && mySlmMeasPropsWebView.IsBrowserInitialized)
                {
                    string redirectUrl = m_selectedMeterVM.BaseUrl;

                    if (viewModel.ActiveMeter.HLDVersion.CompareTo("2.313") < 0)
                    {
                        redirectUrl = redirectUrl + "/index.html?tbName=SetupMgr&Settings&meter&g4=true&" + m_selectedMeterVM.ModelNumber;
                    }
                    else if (m_selectedMeterVM.IsHVM)
                    {
                        redirectUrl = redirectUrl + "/" + Core.Lang.Language + "/HVM/StreamingData.html?tb=6&Settings&g4=true&" + m_pcSelectedModel;
                    }
                    else if (m_pcSelectedModel == "831C")
                    {
                        redirectUrl = redirectUrl + "/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&meter&g4=true&" + m_selectedMeterVM.ModelNumber;
                    }
                    else
                    {
                        redirectUrl = redirectUrl + "/" + Core.Lang.Language + "/Awesome.html?tbName=SetupMgr&Settings&meter&g4=true&" + m_selectedMeterVM.ModelNumber;
                    }
                    this.mySlmMeasPropsWebView.Address = redirectUrl;
                }
            }
        }

        private void SwitchToMeas_Click(object sender, RoutedEventArgs e)
        {
            this.SwitchToMeasBtn.IsEnabled = false;
            this.SwitchToSysBtn.IsEnabled = true;
            this.SwitchToMeasView();
        }

        /// <summary>
        /// With a selection still present, the user-pick path runs, including its unsaved-changes
        /// prompt. With no selection, the automatic path chooses a meter.
        /// </summary>
        private void RefreshSlmBrowser(Tuple<bool, string> parms)
        {
            // A closed meter's tab leaves no selection: pick a remaining meter as on connect.
            SetupManagerSelectMeterToShow(MeasConnectedMetersDropdown.SelectedValue == null ? "" : "MeasConnectedMetersDropdown");
        }

}
}
