/*
 * Runs G4's main window: it keeps a tab collection in MainWindowViewModel whose first entry is the
 * Setup Manager, and opens or closes meter, calibration history, AudCal and import tabs on menu
 * clicks and on messages from App.Messenger. Data files are mapped to a translator type by
 * extension, translated on a worker task, then shown and/or exported as spreadsheets, with the
 * wait cursor reset through the dispatcher when the task ends. Static members give other parts the
 * view model, the Setup Manager, the calibration histories and the last-used folders. When
 * App.OnStartup queued a command-line export, Window_Loaded runs it instead of the normal start-up
 * and G4 shuts down once it ends. Size, position and the meter catalogue are saved when the window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Microsoft.Win32;
using LDResources = BrireTo.SelmeVex.LDCommon.Properties.Resources;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    /// The main window: a menu, a strip of tabs (meters, Setup Manager, calibration histories,
    /// AudCal, files, imports) and the views of those tabs. It owns the shared state other parts
    /// reach through its static members.
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Static members used by the other parts
        /// <summary>
        /// Set once in the constructor; the static busy-indicator helpers and other parts reach the
        /// tab collection through it.
        /// </summary>
        public static MainWindowViewModel mainWindowViewModel { get; private set; }
        public static Window staticMainWindow { get; private set; }
        /// <summary>
        /// Created when the type is first used, so it exists before any window does.
        /// </summary>
        public static SlmStatusCollection MasterStatusObjectList { get; private set; } = new SlmStatusCollection();
        /// <summary>
        /// Headers of meter tabs; CloseTab removes a meter's header and sets
        /// SetupManager.MetersConnected from whether any are left.
        /// </summary>
        public static ObservableCollection<string> MeterListing { get; private set; } = new ObservableCollection<string>();
        public static ConfigManagerViewModel SetupManager { get; private set; }
        public static CalHistoryViewModel CalHistoryManager { get; private set; }
        public static AudCalViewModel AudCalManager { get; private set; }
        /// <summary>
        /// Flags that other code reads and writes; this window only ever sets
        /// MainWindowSizeChanged, in Window_SizeChanged.
        /// </summary>
        public static bool summaryDialogShown { get; set; }
        public static bool MainWindowSizeChanged { get; set; }

        /// <summary>
        /// Folders last used by File - Open, one per kind of file; Options clears them.
        /// </summary>
        public static string lastLdbinFilePath { get; set; } = string.Empty;
        /// <summary>
        /// The empty default makes MenuOpenFile_Click fall back to App.DefLdbinFilePath.
        /// </summary>
        public static string lastHvmFilePath { get; set; } = string.Empty;
        public static string lastXlsxFilePath { get; set; } = string.Empty;
        public static string lastSlmdlFilePath { get; set; } = string.Empty;
        #endregion

        /// <summary>
        /// Used by ExportRecords for command-line exports; TranslateAndLoadFile makes a separate
        /// translator for each call.
        /// </summary>
        private TranslatorModel translatorModel;
        private XlsxFileModel xlsxFileModel;
        /// <summary>
        /// Set and cleared by the BEGIN_831A_FIRMWARE_UPGRADE message and checked by
        /// Window_Closing.
        /// </summary>
        private bool upgradeInProgress = false;

        public MainWindow()
        {
            InitializeComponent();

            // Assigned before anything else so static helpers such as ShowProcGears can find this
            // window as soon as it exists.
            staticMainWindow = this;
            mainWindowViewModel = new MainWindowViewModel();
            DataContext = mainWindowViewModel;
            // An installed licence counts from the start, without a dialog; the evaluation is
            // offered when an HVM connects.
            if (App.LicenseMgr != null)
                MainWindowViewModel.HvmLicenseValid = App.LicenseMgr.CheckHvmLicense(true);

            translatorModel = new TranslatorModel(mainWindowViewModel);
            xlsxFileModel = new XlsxFileModel(mainWindowViewModel);

            RestoreSizeAndPosition();

            // A static event, so the handler keeps this window reachable until Window_Closing
            // unsubscribes it.
            MeterViewModel.TranslateAndLoadFile += MeterViewModel_TranslateAndLoadFile;

            // Both close messages go through the string overload, which defers the lookup and the
            // close to the UI thread.
            App.Messenger.Register<string>(App.CLOSE_ACTIVE_TAB_QUIETLY, (string header) => CloseTab(header, false));
            App.Messenger.Register<string>(App.CLOSE_ACTIVE_TAB_WITH_DLG, (string header) => CloseTab(header, true));
            // When every file of a load has arrived, the loading tab named in the message is
            // closed without a question.
            App.Messenger.Register<string>(App.ALL_FILES_LOADED, (string header) => CloseTab(header, false));
            // The cursor is reset through BeginInvoke because these messages may arrive off the UI
            // thread.
            App.Messenger.Register<string>(App.SPREADSHEET_LOADED, (string p) => Dispatcher.BeginInvoke(new Action(() => Cursor = null)));
            App.Messenger.Register<string>(App.TRANSLATION_COMPLETED, (string p) => Dispatcher.BeginInvoke(new Action(() => Cursor = null)));
            App.Messenger.Register<string>(App.BEGIN_831A_FIRMWARE_UPGRADE, (string state) => Dispatcher.BeginInvoke(new Action(() =>
            {
                // No other connection or upgrade starts, and G4 does not close, while the meter is
                // being upgraded.
                upgradeInProgress = state == "start";
                // Any payload other than "start" counts as the end of the upgrade and enables the
                // three menus again.
                MenuConnect.IsEnabled = !upgradeInProgress;
                MenuConnectTcp.IsEnabled = !upgradeInProgress;
                MenuUpgrade.IsEnabled = !upgradeInProgress;
            })));

            // The Setup Manager is always the first tab; its HLD serves the web pages and the
            // AudCal database of the other tabs.
            SetupManager = new ConfigManagerViewModel();
            // Added to the collection in the constructor, so it is always at index 0 and CloseTab
            // refuses to remove it.
            mainWindowViewModel.MeterCollection.Add(SetupManager);

            // The calibration histories take the calibrations read from every meter ("Add
            // Calibration"), whether their tab is open or not.
            CalHistoryManager = new CalHistoryViewModel();
        }

        #region Tabs
        /// <summary>
        /// Opens a meter tab and makes it the active one.
        /// </summary>
        public static void AddToMeterCollection(MeterViewModel meter, TabType tabType)
        {
            // The meter's status timer starts when its tab opens; CloseTab marks the meter as
            // closing and disposes it.
            meter.StartStatusTimer();
            meter.TabType = tabType;
            mainWindowViewModel.MeterCollection.Add(meter);
            // Selecting by the index of the meter just added makes the new tab the active one.
            mainWindowViewModel.SelectedIndex = mainWindowViewModel.MeterCollection.IndexOf(meter);
            // The first tuple item is false when a meter tab opens; CloseTab sends true with the
            // same header when it closes.
            App.Messenger.NotifyColleagues(App.CONNECTION_STATUS_HAS_CHANGED, new Tuple<bool, string>(false, meter.Header));
        }

        /// <summary>
        /// "Active" means the selected tab.
        /// </summary>
        private BaseViewModel FindTab(string header)
        {
            var tabs = mainWindowViewModel.MeterCollection;
            if (header == "Active")
            {
                // An index of -1 (no selection) or one beyond the collection gives null, which
                // CloseTab ignores.
                int index = mainWindowViewModel.SelectedIndex;
                return index >= 0 && index < tabs.Count ? tabs[index] : null;
            }
            // With duplicate headers the first matching tab is found; an unknown header gives
            // null.
            return tabs.FirstOrDefault(t => t.Header == header);
        }

        /// <summary>
        /// The close messages come from worker threads, and from handlers that go on using their
        /// tab after sending one, so the lookup and the close are queued on the UI thread together.
        /// </summary>
        private void CloseTab(string header, bool askFirst)
        {
            // The lookup runs inside the queued action, so it sees the tabs as they are when the
            // UI thread gets to it, not when the message was sent.
            Dispatcher.BeginInvoke(new Action(() => CloseTab(FindTab(header), askFirst)));
        }

        private void CloseTab(BaseViewModel tab, bool askFirst)
        {
            // The Setup Manager lives as long as the window.
            if (tab == null || tab == SetupManager || !mainWindowViewModel.MeterCollection.Contains(tab))
                return;

            // The question is asked only when askFirst is true; any answer but Yes leaves the tab
            // open.
            if (askFirst && MsgBox.Show(LDResources.GIDS_ARE_YOU_SURE, tab.Header, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            mainWindowViewModel.MeterCollection.Remove(tab);
            if (tab is MeterViewModel meter)
            {
                // Set before the catalogue update and Dispose, so the meter's own code can tell
                // that its tab is going away.
                meter.IsClosing = true;
                // Back to Unknown, as the meter's own close paths set it, so Connect lists it again.
                MeterCatalog.SetProperty(meter.meterModel.CatalogID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
                MeterListing.Remove(meter.Header);
                SetupManager.MetersConnected = MeterListing.Count > 0;
                App.Messenger.NotifyColleagues(App.CONNECTION_STATUS_HAS_CHANGED, new Tuple<bool, string>(true, meter.Header));
            }
            // Clearing the reference makes OpenAudCalTab build a fresh AudCal view model next
            // time.
            if (tab == AudCalManager)
                AudCalManager = null;
            // The calibration histories are kept undisposed, so MenuCalHistory_Click can show the
            // same instance again with its collected calibrations.
            if (tab != CalHistoryManager)
                tab.Dispose();

            // Example: with tabs 0..3 and tab 3 selected, closing it leaves 3 tabs, so the index
            // is clamped to 2. The Setup Manager keeps the count at one or more.
            if (mainWindowViewModel.SelectedIndex >= mainWindowViewModel.MeterCollection.Count)
                mainWindowViewModel.SelectedIndex = mainWindowViewModel.MeterCollection.Count - 1;
        }

        private void CloseTab_Click(object sender, RoutedEventArgs e)
        {
            // The close button's DataContext is the tab's view model; only meter tabs ask for
            // confirmation.
            if ((sender as FrameworkElement)?.DataContext is BaseViewModel tab)
                CloseTab(tab, tab is MeterViewModel);
        }

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so selections in combo boxes or lists inside a tab also
            // reach here; only the main tab strip's own changes are handled.
            if (e.OriginalSource != MainTabs)
                return;

            BaseViewModel selected = MainTabs.SelectedItem as BaseViewModel;
            foreach (BaseViewModel tab in mainWindowViewModel.MeterCollection)
            {
                bool active = tab == selected;
                // Only tabs whose state flips are touched, so ActiveTabChanged runs once on the
                // tab that has just become active.
                if (tab.ActiveTab != active)
                {
                    tab.ActiveTab = active;
                    if (active)
                    {
                        tab.IsNewTab = false;
                        tab.ActiveTabChanged();
                    }
                }
            }
            // Sent only for meter tabs, after every tab's ActiveTab flag has been updated.
            if (selected is MeterViewModel)
                App.Messenger.NotifyColleagues(App.SWITCHING_TO_METER_TAB, selected.Header);
        }

        private void ShowTab(BaseViewModel tab)
        {
            // Showing a tab that is already open just selects it, without adding a second copy.
            if (!mainWindowViewModel.MeterCollection.Contains(tab))
                mainWindowViewModel.MeterCollection.Add(tab);
            mainWindowViewModel.SelectedIndex = mainWindowViewModel.MeterCollection.IndexOf(tab);
        }

        private void OpenAudCalTab()
        {
            if (AudCalManager == null)
                AudCalManager = new AudCalViewModel();
            ShowTab(AudCalManager);
        }
        #endregion

        #region Busy indicator
        public static void ShowProcGears(string message)
        {
            MainWindow window = staticMainWindow as MainWindow;
            // The null-conditional makes both helpers do nothing before the window exists;
            // BeginInvoke lets them be called from any thread.
            window?.Dispatcher.BeginInvoke(new Action(() =>
            {
                window.ProcGearsText.Text = message;
                window.ProcGears.Visibility = Visibility.Visible;
            }));
        }

        public static void HideProcGears()
        {
            MainWindow window = staticMainWindow as MainWindow;
            window?.Dispatcher.BeginInvoke(new Action(() => window.ProcGears.Visibility = Visibility.Collapsed));
        }
        #endregion

        #region Files
        /// <summary>
        /// Maps a data file to the translator's file type by its extension; null when G4 cannot
        /// read it.
        /// </summary>
        private static ExportFileType? FileTypeOf(string fileName)
        {
            // Lower-casing makes ".LDBIN" and ".ldbin" match; a name with no extension gives an
            // empty string and so null.
            switch (Path.GetExtension(fileName).ToLower())
            {
                case ".ldbin": return ExportFileType.Bin;
                case ".slmdl": return ExportFileType.Slmdl;
                case ".hvm2": return ExportFileType.Hvm200Csv;
                case ".hvm1": return ExportFileType.Hvm100Csv;
                case ".xlsx": return ExportFileType.Xlsx;
                default: return null;
            }
        }

        /// <summary>
        /// Translates a data file off the UI thread, then shows and/or exports its spreadsheets.
        /// Returns the spreadsheets written.
        /// </summary>
        private Task<IList<string>> TranslateAndLoadFile(string fileName, bool display, bool export, bool automerge, string destFolder = "", bool cmdLineMode = false)
        {
            // Everything inside runs on a thread-pool thread; UI work is marshalled back through
            // Dispatcher.Invoke.
            return Task.Run(() =>
            {
                // A translator of its own: it keeps this translation's loading tab.
                TranslatorModel translatorModel = new TranslatorModel(mainWindowViewModel);
                IList<string> xlsxFiles = new List<string>();
                ExportFileType? fileType = FileTypeOf(fileName);
                if (fileType == null)
                    return xlsxFiles;

                // Spreadsheets are not translated: they are only displayed when asked for, and
                // nothing is reported as written.
                if (fileType == ExportFileType.Xlsx)
                {
                    if (display)
                        Dispatcher.Invoke(new Action(() => xlsxFileModel.CreateViewModel(fileName)));
                    return xlsxFiles;
                }

                // display and export go by reference, so the translator can change them before
                // CreateTempXlsxFile uses them; a cancel or null records writes nothing and the
                // list stays empty.
                if (translatorModel.TranslateFile(fileName, fileType.Value, out IList<object> records, out bool cancel, ref display, ref export, automerge)
                    && !cancel && records != null)
                {
                    translatorModel.CreateTempXlsxFile(fileName, fileType.Value, records, out xlsxFiles, display, export, destFolder, cmdLineMode);
                }
                return xlsxFiles;
            });
        }

        /// <summary>
        /// Raised by meter view models; nothing is done unless the file is to be shown or exported.
        /// </summary>
        private void MeterViewModel_TranslateAndLoadFile(object sender, DisplayFileEventArgs e)
        {
            if (e.DisplayXlsxFile || e.ExportToXlsx)
            {
                // Invoke sets the wait cursor on the UI thread whichever thread raised the event.
                Dispatcher.Invoke(new Action(() => Cursor = System.Windows.Input.Cursors.Wait));
                // ContinueWith resets the cursor whether the translation succeeds or faults.
                TranslateAndLoadFile(e.FileToTranslate, e.DisplayXlsxFile, e.ExportToXlsx, e.AutomergeHvm100Recs)
                    .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => Cursor = null)));
            }
        }

        private void MenuOpenFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog always starts from the last .ldbin folder, or App.DefLdbinFilePath when
            // none is stored, whichever kind of file was opened before.
            OpenFileDialog ofd = new OpenFileDialog()
            {
                Filter = "Data Files|*.ldbin;*.slmdl;*.hvm1;*.hvm2;*.xlsx|LDbin Files (*.ldbin)|*.ldbin|SLMDL Files (*.slmdl)|*.slmdl|HVM Files (*.hvm1;*.hvm2)|*.hvm1;*.hvm2|Spreadsheets (*.xlsx)|*.xlsx",
                InitialDirectory = !string.IsNullOrEmpty(lastLdbinFilePath) ? lastLdbinFilePath : App.DefLdbinFilePath
            };
            if (ofd.ShowDialog(this) != true)
                return;

            string folder = Path.GetDirectoryName(ofd.FileName);
            // The chosen file's folder is stored under its kind; .hvm1 and .hvm2 share
            // lastHvmFilePath.
            switch (FileTypeOf(ofd.FileName))
            {
                case ExportFileType.Bin: lastLdbinFilePath = folder; break;
                case ExportFileType.Slmdl: lastSlmdlFilePath = folder; break;
                case ExportFileType.Xlsx: lastXlsxFilePath = folder; break;
                case ExportFileType.Hvm100Csv:
                case ExportFileType.Hvm200Csv: lastHvmFilePath = folder; break;
            }

            Cursor = System.Windows.Input.Cursors.Wait;
            // display is always true here, while export follows the Options setting.
            TranslateAndLoadFile(ofd.FileName, true, MainWindowViewModel.ExportFilesToXlsx, MainWindowViewModel.AutomergeHVM100Records)
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => Cursor = null)));
        }

        /// <summary>
        /// Converts an instrument data folder into an ldbin file through a private HLD, in a tab
        /// of its own, and opens the result.
        /// </summary>
        private void MenuImportFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog() { SelectedPath = App.DefFilesPath })
            {
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                folder = dlg.SelectedPath;
            }
            // Each import gets its own port, so its private HLD does not clash with servers
            // already running.
            int port = App.GetNextAvailablePort();
            ImportViewModel import = new ImportViewModel(Path.GetFileName(folder));
            ShowTab(import);
            import.ImportFile(folder, port, (success, fileName) =>
            {
                CloseTab(import, false);
                if (success && !string.IsNullOrEmpty(fileName))
                    TranslateAndLoadFile(fileName, true, MainWindowViewModel.ExportFilesToXlsx, MainWindowViewModel.AutomergeHVM100Records);
                return success;
            });
        }

        private void MenuAudioPlayer_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog() { Filter = "Wave Audio File|*.wav", InitialDirectory = App.AudioOutputFileFolder };
            if (ofd.ShowDialog(this) == true)
            {
                // The whole file is read into memory; Save writes the buffer the player hands
                // back, while Save All writes the bytes as read.
                byte[] data = File.ReadAllBytes(ofd.FileName);
                AudioPlayerDialog player = new AudioPlayerDialog() { Buffer = data };
                // The player holds the one recording of the file, so Save and Save All both write it.
                player.SaveClicked += buffer => SaveSoundRecord(buffer, Path.GetFileName(ofd.FileName));
                player.SaveAllClicked += () => SaveSoundRecord(data, Path.GetFileName(ofd.FileName));
                player.Show();
            }
        }

        /// <summary>
        /// Saves a recording into the audio output folder, amplified as it is played when the
        /// Options ask for it. False when the user cancels or the file can't be written.
        /// </summary>
        private bool SaveSoundRecord(byte[] buffer, string name)
        {
            SaveFileDialog sfd = new SaveFileDialog() { Filter = "Wave Audio File|*.wav", FileName = name, InitialDirectory = App.AudioOutputFileFolder };
            if (sfd.ShowDialog(this) != true)
                return false;
            try
            {
                // The Options setting defaults to true, so recordings are normalised unless
                // amplification was switched off.
                File.WriteAllBytes(sfd.FileName, RegistryAccess.Get("AudioPlayerDialog", "AmplifySoundRecord", true) ? AudioPlayerDialog.NormalizeWav(buffer) : buffer);
                return true;
            }
            catch (Exception ex)
            {
                // Any write error is shown and reported as false instead of being thrown to the
                // player.
                MsgBox.Show(LDResources.GIDS_FAILED_TO_SAVE + ":" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        private void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Meter, tools and help menus
        private void MenuConnect_Click(object sender, RoutedEventArgs e)
        {
            new OpenNewMeterDialog() { Owner = this }.ShowDialog();
        }

        private void MenuConnectTcp_Click(object sender, RoutedEventArgs e)
        {
            new OpenNewMeterDialog(ConnectionTypes.TCPIP) { Owner = this }.ShowDialog();
        }

        private void MenuUpgrade_Click(object sender, RoutedEventArgs e)
        {
            // A meter left in an earlier upgrade dialog is released before the next upgrade.
            App.Messenger.NotifyColleagues(App.CLOSE_UPGRADE_DIALOG, "");
            new OpenNewMeterDialog(true) { Owner = this }.ShowDialog();
        }

        private void MenuCalHistory_Click(object sender, RoutedEventArgs e)
        {
            ShowTab(CalHistoryManager);
        }

        private void MenuAudCal_Click(object sender, RoutedEventArgs e)
        {
            OpenAudCalTab();
        }

        private void MenuSyncAudCal_Click(object sender, RoutedEventArgs e)
        {
            mainWindowViewModel.SyncDatabases();
        }

        private void MenuCalDue_Click(object sender, RoutedEventArgs e)
        {
            mainWindowViewModel.GenerateAndDisplayCalDueReport();
        }

        public static void ImportAuditDatabase()
        {
            new ImportAuditDbDlg() { Owner = staticMainWindow }.ShowDialog();
        }

        private void MenuImportAudit_Click(object sender, RoutedEventArgs e)
        {
            ImportAuditDatabase();
        }

        private void MenuImportHostNames_Click(object sender, RoutedEventArgs e)
        {
            ImportHostNames dlg = new ImportHostNames() { Owner = this };
            dlg.ShowDialog();
            if (dlg.Results != null)
                ImportHostNamesToCatalog(dlg.Results);
        }

        /// <summary>
        /// Adds a TCP/IP meter to the catalogue for each line of a hosts file ("address [name]",
        /// '#' starting a comment), with the model, port and password chosen in ImportHostNames.
        /// Overwrite (append false) empties the catalogue first; a host already listed with the
        /// same port and model is not added again.
        /// </summary>
        private static void ImportHostNamesToCatalog(Tuple<string, string, int, string, bool> results)
        {
            string[] lines;
            try
            {
                // A file that can't be read stops the import before the catalogue is touched, even
                // when overwriting was chosen.
                lines = File.ReadAllLines(results.Item1);
            }
            catch (Exception ex)
            {
                MsgBox.Show(ex.Message, LDResources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The tuple holds the hosts file path, the model name, the port, the password and the
            // append flag, in that order.
            MeterType model = MeterViewModel.ConvertStringToModel(results.Item2);
            if (!results.Item5)
                MeterCatalog.Clear(false);

            foreach (string line in lines)
            {
                string[] fields = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0)
                    continue;
                // Each copy in the catalogue is compared on address, port and model; a match on
                // the address alone still adds a new entry.
                bool listed = MeterCatalog.GetMeterIDsList().Select(MeterCatalog.GetMeterCopyById)
                    .Any(m => m.IpAddress == fields[0] && m.Port == results.Item3 && m.Model == model);
                if (!listed)
                {
                    // A line with only an address uses the address as the meter's name too; the
                    // meter starts in the Unknown connection state.
                    MeterCatalog.Insert(new MeterUniqueId(fields.Length > 1 ? fields[1] : fields[0], model, string.Empty, fields[0], results.Item3,
                        results.Item4, MeterUniqueId.AvailConnTypes.TCPIP, MeterUniqueId.ConnectionStates.Unknown, false));
                }
            }
            // The catalogue is saved once, after every line has been handled.
            MeterCatalog.SaveCatalog();
        }

        private void MenuClearConnections_Click(object sender, RoutedEventArgs e)
        {
            MeterCatalog.Clear();
            MeterCatalog.SaveCatalog();
        }

        private void MenuOptions_Click(object sender, RoutedEventArgs e)
        {
            new G4OptionsDialog() { Owner = this }.ShowDialog();
        }

        private void MenuInstallLicense_Click(object sender, RoutedEventArgs e)
        {
            Utilities.LicenseManager.InstallLicense();
            if (App.LicenseMgr != null)
                MainWindowViewModel.HvmLicenseValid = App.LicenseMgr.CheckHvmLicense(true);
        }

        private void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutDlg() { Owner = this }.ShowDialog();
        }
        #endregion

        #region Window
        private void RestoreSizeAndPosition()
        {
            // Stored values are in pixels; 1022 by 650 is used when nothing is stored.
            Width = RegistryAccess.Get<int>("Position", "Width", 1022);
            Height = RegistryAccess.Get<int>("Position", "Height", 650);
            // int.MinValue marks a position that was never saved.
            int left = RegistryAccess.Get<int>("Position", "Left", int.MinValue);
            int top = RegistryAccess.Get<int>("Position", "Top", int.MinValue);
            // A stored position is used only while it is still on the desktop.
            if (left != int.MinValue && top != int.MinValue
                && left >= SystemParameters.VirtualScreenLeft && left < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 50
                && top >= SystemParameters.VirtualScreenTop && top < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 50)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = left;
                Top = top;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            MainWindowSizeChanged = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // A command-line export replaces the normal start-up; the AudCal steps below are
            // skipped.
            if (App.ExportSoundRecords || App.ExportXlsxRecords || App.ExportXmlRecords || App.ExportUsbRecords)
            {
                RunCommandLineExport();
                return;
            }

            if (mainWindowViewModel.EnableAudCal)
            {
                // Both Options default to off, and are read only when AudCal is enabled.
                if (RegistryAccess.Get<bool>("Options", "AutoOpenAudCalTab", false))
                    OpenAudCalTab();

                if (RegistryAccess.Get<bool>("Options", "NotifyOfCalDue", false))
                    ShowCalDueNotice();
            }
        }

        /// <summary>
        /// Asks the Setup Manager's database for the audiometers whose calibration falls due within
        /// the notification window and, when there are any, shows them.
        /// </summary>
        private void ShowCalDueNotice()
        {
            // The Setup Manager's HLD is reached directly on localhost at App.SetupManagerPort.
            MeterModel setupManagerDB = new MeterModel()
            {
                IpAddress = "localhost",
                DownloadPort = App.SetupManagerPort,
                HttpLdRootUri = string.Format("http://localhost:{0}", App.SetupManagerPort),
                ConnectionType = MeterModel.ConnectionTypes.Direct
            };
            // The report runs on the thread pool and the dialog opens back on the UI thread; a
            // faulted or cancelled report, or one with no customers, shows nothing.
            Task.Run(() => DataBaseSync.GenerateCalDueReport(setupManagerDB)).ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result.Customers.Count > 0)
                    new AudCalDueNotificationDlg() { DataContext = t.Result, Owner = this }.ShowDialog();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (upgradeInProgress)
            {
                MsgBox.Show(LDResources.GIDS_upgradeInProgress, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Cancelling keeps the window open until the upgrade reports that it has ended.
                e.Cancel = true;
                return;
            }

            // After "reset window size" in Options the stored default stays.
            if (!App.bResetSize && WindowState == WindowState.Normal)
            {
                RegistryAccess.Set<int>("Position", "Width", (int)Width);
                RegistryAccess.Set<int>("Position", "Height", (int)Height);
                RegistryAccess.Set<int>("Position", "Left", (int)Left);
                RegistryAccess.Set<int>("Position", "Top", (int)Top);
            }

            // Unsubscribing from the static event lets the window be released.
            MeterViewModel.TranslateAndLoadFile -= MeterViewModel_TranslateAndLoadFile;
            // A copy is enumerated, so changes that disposing a tab makes to MeterCollection can't
            // break the loop.
            foreach (BaseViewModel tab in mainWindowViewModel.MeterCollection.ToList())
            {
                if (tab is MeterViewModel meter)
                    meter.IsClosing = true;
                tab.Dispose();
            }
            mainWindowViewModel.MeterCollection.Clear();
            // The catalogue is tidied and saved after every tab is disposed.
            MeterCatalog.CleanUpCatalog(true);
            MeterCatalog.SaveCatalog(true);
        }
        #endregion

        #region Command-line exports
        /// <summary>
        /// Runs the export App.OnStartup queued, writes the export log, and ends G4. Each parameter
        /// list holds (export tag, value), (input tag, file or folder), (destination tag, folder).
        /// Spreadsheets come from the translator in its command-line mode; sound records are the
        /// recordings inside .ldbin files; xml and json hold the translated records; a USB export
        /// reads an instrument's data folder.
        /// </summary>
        private async void RunCommandLineExport()
        {
            List<Tuple<string, string>> parms;
            bool audio = false;
            // Exactly one export runs, checked in this order: sound records, spreadsheets,
            // xml/json records, then USB folders.
            if (App.ExportSoundRecords) { parms = App.ExportSRsParms; audio = true; }
            else if (App.ExportXlsxRecords) parms = App.ExportXlsxParms;
            else if (App.ExportXmlRecords) parms = App.ExportXmlParms;
            else parms = App.ExportUsbParms;

            // Sound and spreadsheet exports fix the format; for the others the first parameter's
            // value, lower-cased, chooses it.
            string format = audio ? "audio" : App.ExportXlsxRecords ? "xlsx" : parms[0].Item2.ToLower();
            string input = parms[1].Item2;
            // An empty destination falls back to the audio output folder for sound records and to
            // App.DefXlsFilePath otherwise.
            string destFolder = !string.IsNullOrEmpty(parms[2].Item2) ? parms[2].Item2 : (audio ? App.AudioOutputFileFolder : App.DefXlsFilePath);
            // The trailing backslash lets later code build output paths by plain concatenation, as
            // ExportUsbFolder does.
            if (!destFolder.EndsWith("\\"))
                destFolder += "\\";

            // Sound exports log to the audio export log and all others to the file export log.
            Action<string> log = audio ? (Action<string>)(s => LogFile.WriteAudioExportLog(s)) : (s => LogFile.WriteFileExportLog(s));
            log($"Export {string.Join(" ", parms.Select(p => p.Item1 + " " + p.Item2))}");

            // The destination is created if absent; an existing folder is left as it is.
            Directory.CreateDirectory(destFolder);
            if (App.ExportUsbRecords)
            {
                // The input is an instrument's data folder (from its USB storage). A private HLD
                // turns it into an .ldbin file, which is copied, translated to xlsx or written as
                // records.
                log(await ExportUsbFolder(input, format, destFolder));
            }
            else
            {
                // A folder input takes only its top-level files: just .ldbin for sound records,
                // any readable type except .xlsx otherwise. Any other input is taken as a single
                // file.
                IEnumerable<string> files = Directory.Exists(input)
                    ? Directory.GetFiles(input).Where(f => audio ? FileTypeOf(f) == ExportFileType.Bin : FileTypeOf(f) != null && FileTypeOf(f) != ExportFileType.Xlsx)
                    : new[] { input };
                foreach (string file in files)
                {
                    // A failing file is logged and the loop goes on with the next one.
                    try
                    {
                        IList<string> written = format == "xlsx"
                            ? await TranslateAndLoadFile(file, false, true, MainWindowViewModel.AutomergeHVM100Records, destFolder, true)
                            : await Task.Run(() => ExportRecords(file, format, destFolder));
                        log(written.Count > 0 ? $"{file} -> {string.Join(", ", written)}" : $"{file}: nothing exported");
                    }
                    catch (Exception ex)
                    {
                        log($"{file}: {ex.Message}");
                    }
                }
            }
            // Reached after every file is handled, so G4 ends once the export log is complete.
            Application.Current.Shutdown();
        }

        private async Task<string> ExportUsbFolder(string folder, string format, string destFolder)
        {
            bool imported = false;
            string ldbinFile = string.Empty;
            ImportViewModel import = new ImportViewModel(Path.GetFileName(folder));
            // The callback records the result for after the await and returns it to ImportFile.
            await import.ImportFile(folder, App.GetNextAvailablePort(), (success, fileName) =>
            {
                imported = success && !string.IsNullOrEmpty(fileName);
                ldbinFile = fileName;
                return imported;
            });
            if (!imported)
                return $"{folder}: the folder could not be imported";

            // "ldbin" copies the imported file as it is, overwriting a file of the same name in
            // the destination.
            if (format == "ldbin")
            {
                string target = destFolder + Path.GetFileName(ldbinFile);
                File.Copy(ldbinFile, target, true);
                return $"{folder} -> {target}";
            }
            // Other formats go through the same xlsx or record export paths as a single-file
            // export.
            IList<string> written = format == "xlsx"
                ? await TranslateAndLoadFile(ldbinFile, false, true, MainWindowViewModel.AutomergeHVM100Records, destFolder, true)
                : await Task.Run(() => ExportRecords(ldbinFile, format, destFolder));
            return written.Count > 0 ? $"{folder} -> {string.Join(", ", written)}" : $"{folder}: nothing exported";
        }

        /// <summary>
        /// Translates a data file and writes its sound records ("audio", .ldbin files only) or its
        /// records ("xml", "json") into the folder, named by App.AudioFileNamePattern.
        /// </summary>
        private IList<string> ExportRecords(string fileName, string format, string destFolder)
        {
            bool display = false, export = false;
            ExportFileType? fileType = FileTypeOf(fileName);
            // Unknown types, spreadsheets, non-.ldbin files for audio, a failed or cancelled
            // translation and null records all give an empty list.
            if (fileType == null || fileType == ExportFileType.Xlsx || (format == "audio" && fileType != ExportFileType.Bin)
                || !translatorModel.TranslateFile(fileName, fileType.Value, out IList<object> records, out bool cancel, ref display, ref export, MainWindowViewModel.AutomergeHVM100Records)
                || cancel || records == null)
                return new List<string>();

            // Sound exports keep only the SlmRecord entries; both writers name files with
            // App.AudioFileNamePattern and return the paths written.
            return format == "audio"
                ? RecordExport.WriteSoundRecords(fileName, records.OfType<SlmRecord>(), App.AudioFileNamePattern, destFolder)
                : RecordExport.WriteRecords(fileName, records, format, App.AudioFileNamePattern, destFolder);
        }
        #endregion
    }
}
