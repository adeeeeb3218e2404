/*
 * Holds the application-wide static state of the WPF app and runs its start-up sequence. Static
 * field initializers read the starting port from the registry. The static constructor then creates
 * the shared Messenger and JobManager and reserves the setup manager's port. The instance
 * constructor hooks global exception logging, migrates old registry keys and folders, and derives
 * the default paths from registry options, in that order because each step reads what the one
 * before wrote. OnStartup parses command-line export tags into the Export* flags and lists,
 * applies the theme, initializes CefSharp and creates the license manager.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Helpers;
using BrireTo.SelmeVex.LDCommon.Mvvm;
using BrireTo.SelmeVex.LDCommon.Utilities;
using CefSharp;
using CefSharp.Wpf;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4
{
    /// <summary>
    // Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Created once in the static constructor and shared by every window through this
        /// getter-only property, so it can't be swapped out later; the string constants below are
        /// the command keys passed through it.
        /// </summary>
        internal static Messenger Messenger { get; }

        // Command Keys (these are strings used for commands sent via the Messenger class)
        internal const string ADD_CALIBRATIONS = "Add Calibration";
        internal const string CLOSE_ACTIVE_TAB_QUIETLY = "Close Active Tab Quietly";
        internal const string CLOSE_ACTIVE_TAB_WITH_DLG = "Close Active Tab With Dialog";
        internal const string CANCEL_CONNECTION_ATTEMPT = "Cancel Meter Connection Attempt";
        internal const string CLOSE_CANCEL_CONNECTION_DLG = "Close the Cancel Connection Dialog";
        internal const string CALL_DELETE_FILES_DLG = "Show the Delete Files From Meter Dialog";
        internal const string SETUP_MGR_UPDATE_METER_SELECTION = "Setup Manager - Select the Last Meter Connected";
        internal const string SPREADSHEET_LOADED = "Spreadsheet Has Completed Loading";
        internal const string TRANSLATION_COMPLETED = "File Translation Has Completed";
        internal const string UPDATE_OPS_BUTTONS = "Update state of Ops buttons";
        internal const string UPDATE_CONFIG_MGR_FILES = "Meant to tell the file lists to refresh";
        internal const string ALL_FILES_LOADED = "Close the tab specified by the index";
        internal const string CALHISTORY_LIST_UPDATED = "Return focus of CalHistory tab to the CalHistoryList";
        internal const string HVM_LICENSE_VALIDATED = "HVM license has been validated";
        internal const string UPDATE_SCREENGRABBER = "Update your ScreenGrabber.";
        internal const string DOWNLOADING = "Currently Downloading";
        internal const string SWITCHING_TO_METER_TAB = "A meter tab is being made active";
        internal const string BEGIN_831A_CALIBRATION = "Begin calibration process for an 831A";
        internal const string BEGIN_831A_FIRMWARE_UPGRADE = "831A firmware upgrade in progress";
        internal const string GET_PC_METER_TIME_DELTA = "Get the time delta between PC and meter and prompt to adjust if necessary";
        internal const string CONNECTION_STATUS_HAS_CHANGED = "Connection status has changed";
        internal const string CLOSE_UPGRADE_DIALOG = "Close the Firmware Upgrade Dialog";
        internal const string AUDIT_IMPORT_COMPLETE = "AUDit database import complete";
        internal const string AUDCAL_SYNC_COMPLETE = "AudCal data sync complete";
        /// <summary>
        /// Fixed baselines built from the machine-wide application data folder and the user's
        /// Documents folder; unlike DefAppPath and DefFilesPath they are never reassigned from the
        /// registry.
        /// </summary>
        public static readonly string ConstDefAppPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\G4\\";
        public static readonly string ConstDefFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PCB Lornetro\\G4\\";

        /// <summary>
        /// Fallback audio naming pattern, used when the registry holds no DefaultAudioSaveFileName
        /// value; the $ tokens are left as they stand for the code that expands them.
        /// </summary>
        public static readonly string ConstDefAudioFileNamePattern = "$T-$S_$Y-$M-$D_$h-$m-$s.##";

        /// <summary>
        /// Fallback general naming pattern, copied into DefFileNamePattern and FileNamePattern;
        /// OnStartup later replaces FileNamePattern with the registry's DefaultSaveFileName if
        /// CefSharp initialization gets that far.
        /// </summary>
        public static readonly string ConstDefFileNamePattern = "$I_$S_$N.##";

        /// <summary>
        /// The folder path for the slmUtilityG4.exe file that is a sub-folder of the Common ApplicationData path in Windows
        /// </summary>
        public static string DefAppPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\G4\\";

        /// <summary>
        /// The folder path for the ldbin, hvm, slmdl, and xlsx file that is a sub-folder of the LocalAppData, Personal, and Downloads paths in Windows
        /// </summary>
        public static string DefFilesPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PCB Lornetro\\G4\\";

        /// <summary>
        /// The path to the Ldbin files, a sub-folder of the ConstDefFilesPath
        /// </summary>
        public static string DefLdbinFilePath { get; set; } = DefFilesPath + "ldbin\\";

        /// <summary>
        /// The path to the HVM files, a sub-folder of the ConstDefFilesPath
        /// </summary>
        public static string DefHvmFilePath { get; set; } = DefFilesPath + "hvm\\";

        /// <summary>
        /// The path to the SLMDL files, a sub-folder of the ConstDefFilesPath
        /// </summary>
        public static string DefSlmdlFilePath { get; set; } = DefFilesPath + "slmdl\\";

        /// <summary>
        /// The path to the XLS files, a sub-folder of the ConstDefFilesPath
        /// </summary>
        public static string DefXlsFilePath { get; set; } = DefFilesPath + "xlsx\\";

        /// <summary>
        /// Static initializers run in textual order, so this and the paths below are built from
        /// DefFilesPath's initial value; InitializeFolders later reassigns DefFilesPath but
        /// recomputes only the ldbin, HVM and slmdl paths.
        /// </summary>
        public static string DefAudCalFilePath { get; set; } = DefFilesPath + "AudCal\\";

        /// <summary>
        /// These four defaults are overwritten in InitializeFolders from the registry values
        /// DefaultAudioSaveFileName, DefaultAudioInputFolder and DefaultAudioSaveFolder, then
        /// copied into the matching working properties.
        /// </summary>
        public static string DefAudioFileNamePattern { get; set; } = ConstDefAudioFileNamePattern;
        public static string DefAudioInputFolder { get; set; } = DefFilesPath + "ldbin\\";
        public static string DefAudioOutputFolder { get; set; } = DefFilesPath + "Exports\\";
        public static string DefFileNamePattern { get; set; } = ConstDefFileNamePattern;

        /// <summary>
        /// This property is to be loaded from the registry key of the current profile, then loaded into the meter tab when it's created (for audio file naming patterns)
        /// </summary>
        public static string FileNamePattern { get; set; } = DefFileNamePattern;

        /// <summary>
        /// This property is to be loaded from the registry key of the current profile, then loaded into the meter tab when it's created (for audio file naming patterns)
        /// </summary>
        public static string AudioFileNamePattern { get; set; } = DefAudioFileNamePattern;

        /// <summary>
        /// This property is to be loaded from the registry key of the current profile, then loaded into the meter tab when it's created (for audio file naming patterns)
        /// </summary>
        public static string AudioInputFileFolder { get; set; } = DefAudioInputFolder;

        /// <summary>
        /// This property is to be loaded from the registry key of the current profile, then loaded into the meter tab when it's created (for audio file naming patterns)
        /// </summary>
        public static string AudioOutputFileFolder { get; set; } = DefAudioOutputFolder;

        /// <summary>
        /// This property is the full path to the log file directory
        /// </summary>
        public static string DefCalHistoryLogFilePath { get; set; } = DefAppPath + "Logs\\";

        /// <summary>
        /// This property is the full path to the log file directory
        /// </summary>
        public static string DefLogFilePath { get; set; } = DefAppPath + "Logs\\";

        /// <summary>
        /// Built from ConstDefFilesPath rather than DefFilesPath, so export logs stay under the
        /// Documents baseline even when the user's download folder points elsewhere.
        /// </summary>
        public static string DefExportLogFilePath { get; set; } = ConstDefFilesPath + "Logs\\";

        public static bool bResetSize { get; set; } = false;

        /// <summary>
        /// Ports handed out by GetNextAvailablePort during this run. Keeping them here lets two
        /// calls return different ports even before either port is actually bound;
        /// MarkPortAsAvailable takes a port back out.
        /// </summary>
        private static SortedSet<int> _usedPorts = new SortedSet<int>();
        /// <summary>
        /// Static field initializers run before the static constructor body, so this is read before
        /// GetNextAvailablePort is first called there. A non-numeric registry value (the Options
        /// dialog stores the text as typed) gives the default 2508.
        /// </summary>
        private static int _basePort = int.TryParse((RegistryAccess.Get<string>("Options", "StartingPort", "2508")).ToString(), out int startingPort) ? startingPort : 2508;
        /// <summary>
        /// Set true only by the -dbshowhld argument in OnStartup.
        /// </summary>
        public static bool ShowHLD { get; set; }
        public static JobManager JobManager { get; set; }
        /// <summary>
        /// Reserved once in the static constructor, so it is the first port GetNextAvailablePort
        /// hands out in the process.
        /// </summary>
        public static int SetupManagerPort { get; set; }
        /// <summary>
        /// Assigned in OnStartup; stays null if the LicenseManager constructor throws, since that
        /// exception is only logged.
        /// </summary>
        public static LicenseManager LicenseMgr { get; set; }
        public static ColorTheme ThemeColor { get; set; } = ColorTheme.Light;

        /// <summary>
        /// OnStartup's if/else chain sets at most one of these four, and only when an -inputFile or
        /// -if tag is also present.
        /// </summary>
        public static bool ExportSoundRecords { get; set; } = false;
        public static bool ExportXlsxRecords { get; set; } = false;
        public static bool ExportXmlRecords { get; set; } = false;
        public static bool ExportUsbRecords { get; set; } = false;

        public static bool ShowKitCfg { get; set; } = false;

        /// <summary>
        /// Each list is filled with three pairs in this order: export tag and its value, input tag
        /// and path, destination tag and path (or two empty strings when no destination was given).
        /// For example, -ea x -if C:\in gives ("-ea","x"), ("-if","C:\in"), ("","").
        /// </summary>
        public static List<Tuple<string, string>> ExportSRsParms { get; set; } = new List<Tuple<string, string>>();
        public static List<Tuple<string, string>> ExportXlsxParms { get; set; } = new List<Tuple<string, string>>();
        public static List<Tuple<string, string>> ExportXmlParms { get; set; } = new List<Tuple<string, string>>();
        public static List<Tuple<string, string>> ExportUsbParms { get; set; } = new List<Tuple<string, string>>();

        /// <summary>
        /// Gets or sets a value indicating whether or not to use the HLD/upgrade.exe (if found in user's C:\ProgramData folder) to upgrade the HLD firmware.
        /// </summary>
        public static bool UseHLDUpgrade { get; set; } = false;

        /// <summary>
        /// The meters connected now, one per meter tab of the main window.
        /// </summary>
        public static List<ViewModels.MeterViewModel> MeterVMList => G4.MainWindow.mainWindowViewModel?.MeterCollection.OfType<ViewModels.MeterViewModel>().ToList() ?? new List<ViewModels.MeterViewModel>();

        /// <summary>
        /// The order matters: registry keys are migrated before SetNewFolderNames reads the Options
        /// values, and SetNewFolderNames rewrites DownloadFileSaveFolder before InitializeFolders
        /// reads it.
        /// </summary>
        public App()
        {
            // Runs first so that anything unhandled later in start-up is logged;
            // Application.Current is already this instance here because the base Application
            // constructor sets it.
            RegisterGlobalExceptionHandling();

            LogFile.WriteLog("App() - RegisterGlobalExceptionHandling");
            LogFile.WriteLog("App() - Migrating registry keys");
            MigrateRegistryKeys();

            LogFile.WriteLog("App() - Setting new folder names");
            SetNewFolderNames();

            LogFile.WriteLog("App() - Initializing folders");
            InitializeFolders();

            LogFile.WriteLog("App() - Getting LastTcpColumnSortDir");
            // The value is stored as "column:direction". "Name:DESC" gives Name and DESC;
            // "LastConnected" with no colon gives LastConnected and ASC. An empty stored string
            // splits into one empty part, so the column becomes empty.
            LastTcpColumnSort = RegistryAccess.Get<string>("", "LastTcpColSort", "LastConnected");
            string[] parts = LastTcpColumnSort.Split(':');

            LastTcpColumnSort = parts.Count() >= 1 ? parts[0] : "LastConnected";
            LastTcpColumnSortDir = parts.Count() >= 2 ? parts[1] : "ASC";

            LogFile.WriteLog("App() - leaving ctor");
        }

        /// <summary>
        /// Runs after every static field initializer, so _basePort already holds the registry's
        /// starting port when GetNextAvailablePort is called here.
        /// </summary>
        static App()
        {
            Messenger = new Messenger();
            ShowHLD = false;
            JobManager = new JobManager();
            SetupManagerPort = GetNextAvailablePort();
        }

        /// <summary>
        /// Both are overwritten in the instance constructor from the LastTcpColSort registry value.
        /// </summary>
        public static string LastTcpColumnSort { get; set; } = string.Empty;
        public static string LastTcpColumnSortDir { get; set; } = string.Empty;

        /// <summary>
        /// Base OnStartup, which raises the Startup event, is called last, so Startup handlers see
        /// every static setting made here already filled in.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            LogFile.WriteLog("OnStartup() - entering OnStartup");

            // Any of these eight tags switches to command-line export mode, which also skips the
            // splash screen; all tag checks are case-sensitive.
            if (e.Args.Contains("-exportAudio") || e.Args.Contains("-ea") || e.Args.Contains("-exportXlsx") || e.Args.Contains("-ex") || e.Args.Contains("-exportXml") || e.Args.Contains("-el") || e.Args.Contains("-exportUsb") || e.Args.Contains("-eu"))
            {
                List<string> args = e.Args.ToList();
                for (int i = 0; i < args.Count(); i++)
                {
                    // Handles a destination tag that ends up inside a longer argument. For
                    // example, the single argument C:\in" -df C:\out, which Windows argument
                    // parsing yields from "C:\in\" -df "C:\out", becomes three entries: C:\in,
                    // -df, C:\out.
                    if (args[i].Contains("-df") || args[i].Contains("-destFolder"))
                    {
                        // A bare -df or -destFolder is at most eleven characters and is left
                        // alone; only longer arguments containing the tag are split.
                        if (args[i].Length > "-destFolder".Length)
                        {
                            args[i] = args[i].Replace("-destFolder", "-df");
                            string arg = args[i];
                            int posOfTag = arg.IndexOf("-df");
                            // Cuts the tag off along with the two characters before it, the stray
                            // quote and the space, keeping only the text before them.
                            args[i] = arg.Substring(0, posOfTag - 2);
                            args.Insert(i + 1, "-df");
                            // Skips the tag and the space after it; the loop then reaches the
                            // inserted -df (short, so left alone) and the path.
                            args.Insert(i + 2, arg.Substring(posOfTag + 4));
                        }
                    }

                    // Removes line breaks embedded in any argument, whether or not it was split
                    // above.
                    args[i] = args[i].Replace(Environment.NewLine, "");
                }

                // IndexOf returns the first exact match or -1. -dfn has no short form, and because
                // -destFolder arguments were rewritten to -df above, posDF usually comes from the
                // short-tag lookup.
                int posSR = args.IndexOf("-exportAudio");
                int posXl = args.IndexOf("-exportXlsx");
                int posXm = args.IndexOf("-exportXml");
                int posUk = args.IndexOf("-exportUsb");
                int posIF = args.IndexOf("-inputFile");
                int posDF = args.IndexOf("-destFolder");
                int posDP = args.IndexOf("-dfn");

                // Allow for shorter tags
                try
                {
                    // Short tags are tried only when the long form is absent, so a long tag wins
                    // if both appear.
                    posSR = posSR < 0 ? args.IndexOf("-ea") : posSR;
                    posXl = posXl < 0 ? args.IndexOf("-ex") : posXl;
                    posXm = posXm < 0 ? args.IndexOf("-el") : posXm;
                    posUk = posUk < 0 ? args.IndexOf("-eu") : posUk;
                    posIF = posIF < 0 ? args.IndexOf("-if") : posIF;
                    posDF = posDF < 0 ? args.IndexOf("-df") : posDF;

                    // Export kinds are tested in the order audio, xlsx, xml, usb, and only the
                    // first match is used. A tag as the last argument makes args[pos + 1] throw,
                    // which sends control to the catch below.
                    if (posSR >= 0 && posIF >= 0)
                    {
                        // Command-line audio export always uses this fixed pattern; -dfn is only
                        // read in the xml and usb branches.
                        AudioFileNamePattern = "$F_$S_$T_.##";
                        ExportSRsParms.Add(new Tuple<string, string>((args[posSR]), (args[posSR + 1])));
                        ExportSRsParms.Add(new Tuple<string, string>((args[posIF]), (args[posIF + 1])));
                        Tuple<string, string> tDF = posDF >= 0 ? new Tuple<string, string>((args[posDF]), (args[posDF + 1])) : new Tuple<string, string>(string.Empty, string.Empty);
                        ExportSRsParms.Add(tDF);
                        ExportSoundRecords = true;
                    }
                    else if (posXl >= 0 && posIF >= 0)
                    {
                        // The xlsx tag takes no value, so the second item of its first pair is
                        // empty.
                        ExportXlsxParms.Add(new Tuple<string, string>((args[posXl]), string.Empty));
                        ExportXlsxParms.Add(new Tuple<string, string>((args[posIF]), (args[posIF + 1])));
                        Tuple<string, string> tDF = posDF >= 0 ? new Tuple<string, string>((args[posDF]), (args[posDF + 1])) : new Tuple<string, string>(string.Empty, string.Empty);
                        ExportXlsxParms.Add(tDF);
                        ExportXlsxRecords = true;
                    }
                    else if (posXm >= 0 && posIF >= 0)
                    {
                        // The word after the tag is lowercased and anything other than xml or json
                        // falls back to xml: "-el JSON" gives json, "-el csv" gives xml, and "-el
                        // -if ..." also gives xml.
                        string fmt = (args[posXm + 1]?.ToLower() ?? "xml");
                        fmt = (fmt != "xml" && fmt != "json") ? "xml" : fmt;
                        ExportXmlParms.Add(new Tuple<string, string>((args[posXm]), fmt));
                        ExportXmlParms.Add(new Tuple<string, string>((args[posIF]), (args[posIF + 1])));
                        Tuple<string, string> tDF = posDF >= 0 ? new Tuple<string, string>((args[posDF]), (args[posDF + 1])) : new Tuple<string, string>(string.Empty, string.Empty);
                        ExportXmlParms.Add(tDF);
                        ExportXmlRecords = true;

                        // A -dfn tag replaces the audio naming pattern with the argument that
                        // follows it.
                        if (posDP >= 0)
                        {
                            AudioFileNamePattern = (args[posDP + 1]);
                            LogFile.WriteAudioExportLog($"App.AudioFileNamePattern = {AudioFileNamePattern}", true);
                        }
                    }
                    else if (posUk >= 0 && posIF >= 0)
                    {
                        string fmt = (args[posUk + 1]?.ToLower() ?? "xml");
                        // USB export accepts four formats; any other word, including a following
                        // tag, becomes xml.
                        fmt = (fmt != "xml" && fmt != "ldbin" && fmt != "json" && fmt != "xlsx") ? "xml" : fmt;
                        ExportUsbParms.Add(new Tuple<string, string>((args[posUk]), fmt));
                        ExportUsbParms.Add(new Tuple<string, string>((args[posIF]), (args[posIF + 1])));
                        Tuple<string, string> tDF = posDF >= 0 ? new Tuple<string, string>((args[posDF]), (args[posDF + 1])) : new Tuple<string, string>(string.Empty, string.Empty);
                        ExportUsbParms.Add(tDF);
                        ExportUsbRecords = true;

                        if (posDP >= 0)
                        {
                            AudioFileNamePattern = (args[posDP + 1]);
                            LogFile.WriteAudioExportLog($"App.AudioFileNamePattern = {AudioFileNamePattern}", true);
                        }
                    }
                }
                catch
                {
                    // The lists are filled pair by pair, so a non-empty list shows which branch
                    // failed and picks the log to write. ExportUsbParms is not checked here, so a
                    // USB failure, like a failure before any pair was added, falls through to
                    // writing both logs.
                    bool bHadError = false;
                    if (ExportSRsParms.Count > 0)
                    {
                        LogFile.WriteAudioExportLog("Command line parameters were invalid!", true);
                        bHadError = true;
                    }

                    if (ExportXlsxParms.Count > 0)
                    {
                        LogFile.WriteFileExportLog("Command line parameters were invalid!", true);
                        bHadError = true;
                    }

                    if (ExportXmlParms.Count > 0)
                    {
                        LogFile.WriteFileExportLog("JSON: Command line parameters were invalid!", true);
                        bHadError = true;
                    }

                    if (!bHadError)
                    {
                        LogFile.WriteAudioExportLog("Command line parameters were invalid!", true);
                        LogFile.WriteFileExportLog("Command line parameters were invalid!", true);
                    }

                    // The warning is shown three seconds later from a thread-pool continuation, so
                    // it is marshalled back to the UI thread through the dispatcher; start-up
                    // continues meanwhile.
                    Task.Delay(3000).ContinueWith(t =>
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            string bad = $"Command line parameters were invalid!{Environment.NewLine}{Environment.NewLine}     Bad: {String.Join("  ", e.Args)}    (quotes not shown)";
                            string exportArgs = $"{Environment.NewLine}{Environment.NewLine}One '-exportAudio' or '-ea' or '-exportXlsx' or '-ex' tag must be present.";
                            string inputArgs = $"{Environment.NewLine}{Environment.NewLine}'-inputFile' or '-if' tag must be present and followed by a full folder or file path (in quotes).";
                            string destArgs = $"{Environment.NewLine}{Environment.NewLine}'-destFolder' or '-df' tag is optional, but if present, must be followed by a full folder path (in quotes).";
                            string sep = $"{Environment.NewLine}{Environment.NewLine}Each tag must be separated by a space.{Environment.NewLine}{Environment.NewLine}";

                            MsgBox.Show(bad + exportArgs + inputArgs + destArgs + sep, LDCommon.Properties.Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        });
                    });
                }

            }
            else
            {
                // Shown only in interactive mode; Show(true) makes WPF close it on its own once
                // the application has loaded.
                var splashScreen = new SplashScreen("images/mainlogo.png");
                splashScreen.Show(true);
            }

            // The debug flags below are read in both interactive and export modes.
            if (e.Args.Contains("-dbconsole"))
            {
                LogFile.WriteLog("App OnStartup - calling ConsoleHelper.GetConsole().");
                try
                {
                    // A failure to open the console is logged and start-up continues.
                    ConsoleHelper.GetConsole();
                }
                catch (Exception ex)
                {
                    LogFile.WriteLog($"App OnStartup - Exception calling ConsoleHelper.GetConsole().{Environment.NewLine} Message: {ex.Message}{Environment.NewLine} Stack: {ex.ToString()}");
                }
            }

            if (e.Args.Contains("-dbshowhld"))
            {
                LogFile.WriteLog("App OnStartup - setting ShowHLD to true.");
                ShowHLD = true;
            }

            // Contains is case-sensitive, so both spellings of this tag are listed.
            if (e.Args.Contains("-hldUpgrade") || e.Args.Contains("-hldupgrade"))
            {
                UseHLDUpgrade = true;
            }

            if (e.Args.Contains("-showKitCfg"))
            {
                ShowKitCfg = true;
            }

            // Any stored value other than the Light name, including an unknown one, selects Dark.
            string theme = RegistryAccess.Get<string>("Options", "ColorTheme", ColorTheme.Light.ToString());
            ThemeColor = theme == ColorTheme.Light.ToString() ? ColorTheme.Light : ColorTheme.Dark;

            LogFile.WriteLog("OnStartup() - theme color = " + ThemeColor.ToString());

            // Only a non-Light theme swaps the resource dictionaries here; for Light the resources
            // already loaded stay in place.
            if (theme != ColorTheme.Light.ToString())
            {
                SetColorTheme(ThemeColor);
            }

            // CefSharp Initialization
            try
            {
                // The CEF helper process is expected beside the running assembly.
                var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                var settings = new CefSettings()
                {
                    BrowserSubprocessPath = path + "\\CefSharp.BrowserSubprocess.exe",
                    // 0 opens no remote debugging port; DevTools still open inside the app.
                    RemoteDebuggingPort = 0,
                    LogSeverity = LogSeverity.Disable
                };

                // Set proxy information here
                InternetProxyInfo proxyInfo = ProxyConfig.GetProxyInformation();
                // Maps the system proxy setting onto Chromium switches: an explicit proxy uses its
                // address and bypass list, a preconfigured setup turns on auto-detection, and
                // direct access bypasses the proxy for every host.
                switch (proxyInfo.AccessType)
                {
                    case InternetOpenType.Proxy:
                        settings.CefCommandLineArgs.Add("proxy-server", proxyInfo.ProxyAddress);
                        // The system's own bypass list: "*" would send nothing through the proxy.
                        settings.CefCommandLineArgs.Add("proxy-bypass-list", proxyInfo.ProxyBypass);
                        break;
                    case InternetOpenType.PreConfig:
                        settings.CefCommandLineArgs.Add("proxy-auto-detect", "1");
                        settings.CefCommandLineArgs.Add("proxy-bypass-list", proxyInfo.ProxyBypass);
                        break;
                    case InternetOpenType.Direct:
                    default:
                        settings.CefCommandLineArgs.Add("proxy-bypass-list", "*");
                        break;
                }

                // CefSharp/Cef turns hardware acceleration off with some graphics cards (at least Intel HD Graphics, for sure)
                // Turning these settings to true are an attempt to turn on hardware acceleration
                settings.CefCommandLineArgs.Add("enable-webgl-draft-extensions", "1");
                settings.CefCommandLineArgs.Add("enable-accelerated-2d-canvas", "1");
                settings.CefCommandLineArgs.Add("enable-webgl-image-chromium", "1");
                settings.CefCommandLineArgs.Add("ignore-gpu-blacklist", "1");
                settings.CefCommandLineArgs.Add("enable-webgl", "1");
                settings.CefCommandLineArgs.Add("enable-webgl2", "1");
                settings.CefCommandLineArgs.Add("swiftshader", "1");
                settings.CefCommandLineArgs.Add("swiftshader-webgl", "1");

                // High-DPI support has to be enabled before Cef.Initialize, and CEF can be
                // initialized only once per process.
                Cef.EnableHighDPISupport();
                Cef.Initialize(settings);
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                // Read inside this try, so if CefSharp initialization throws, FileNamePattern
                // keeps its compiled-in default for the rest of the run.
                FileNamePattern = RegistryAccess.Get<string>("Options", "DefaultSaveFileName", App.FileNamePattern).ToString();
            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"App OnStartup - Exception initializing CefSharp.{Environment.NewLine} Message: {ex.Message}{Environment.NewLine} Stack: {ex.ToString()}");
            }

            // Sets the default Language of every FrameworkElement to the user's culture, so WPF
            // bindings format numbers and dates by locale instead of en-US; this override can be
            // made only once per type.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            try
            {
                // On failure only the message is logged and LicenseMgr stays null.
                LicenseMgr = new LicenseManager();
            }
            catch (Exception ex)
            {
                string e1 = ex.Message;
                string exceptionString = "Exception occurred while initializing license manager";
                LogFile.WriteLog($"App OnStartup - {exceptionString}: {e1}");
            }

            LogFile.WriteLog("OnStartup() - calling  base.OnStartup");
            base.OnStartup(e);

            LogFile.WriteLog("OnStartup() - leaving OnStartup");
        }


        /// <summary>
        /// Walks the sorted union of ports reserved here and ports in use by TCP connections, TCP
        /// listeners and UDP listeners, stepping past each one that equals the candidate. With base
        /// 2508 and in-use ports 2508, 2509 and 2511, the candidate moves to 2510, then 2511 is
        /// greater, so 2510 is returned. Ports below the base never match and are skipped.
        /// </summary>
        public static int GetNextAvailablePort()
        {
            int possiblePort = _basePort;

            IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();

            // Union removes duplicates, so a port used by both TCP and UDP is counted once; the
            // system lists are a snapshot taken at call time.
            IOrderedEnumerable<int> listeners = _usedPorts.Union(ipGlobal.GetActiveTcpConnections().Select(x => x.LocalEndPoint.Port))
              .Union(ipGlobal.GetActiveTcpListeners().Select(x => x.Port)).Union(ipGlobal.GetActiveUdpListeners().Select(x => x.Port))
              .OrderBy(x => x);
            foreach (int i in listeners)
            {
                if (possiblePort == i)
                {
                    possiblePort++;
                }
                else if (possiblePort < i)
                {
                    break;
                }
            }

            // The port is reserved before it is returned, so the next call steps past it even if
            // nothing has bound it yet.
            _usedPorts.Add(possiblePort);

            return possiblePort;
        }

        /// <summary>
        /// Frees a port reserved by GetNextAvailablePort so a later call can hand it out again; an
        /// unknown port is ignored.
        /// </summary>
        public static void MarkPortAsAvailable(int port)
        {
            if (_usedPorts.Contains(port))
            {
                _usedPorts.Remove(port);
            }
        }

        /// <summary>
        /// ThemeColor is set before the swap, so the stored choice changes even if loading a
        /// dictionary fails. Clearing removes every merged dictionary, then the theme, brush and
        /// style dictionaries are added in that order; when keys repeat, later dictionaries win.
        /// </summary>
        public void SetColorTheme(ColorTheme color)
        {
            LogFile.WriteLog("SetColorTheme() - entering SetColorTheme");
            // The web pages loaded from now on take the same theme (GetHtmlColorThemeScript).
            ThemeColor = color;
            try
            {
                Application.Current.Resources.MergedDictionaries.Clear();

                ResourceDictionary themeResources = Application.LoadComponent(new Uri(color == ColorTheme.Light ? "/Skins/Light/LightResources.xaml" : "/Skins/Dark/DarkResources.xaml", UriKind.Relative)) as ResourceDictionary;

                Application.Current.Resources.MergedDictionaries.Add(themeResources);

                ResourceDictionary brushResources = Application.LoadComponent(new Uri("/Skins/Styles/BrushResources.xaml", UriKind.Relative)) as ResourceDictionary;

                Application.Current.Resources.MergedDictionaries.Add(brushResources);

                ResourceDictionary styleResources = Application.LoadComponent(new Uri("/Skins/Styles/StyleResources.xaml", UriKind.Relative)) as ResourceDictionary;

                Application.Current.Resources.MergedDictionaries.Add(styleResources);
            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"Exception occurred in SetColorTheme(): {ex.ToString()}");
            }
        }

        /// <summary>
        /// Drops the script when the browser is null, disposed, or not yet able to run JavaScript
        /// in its main frame; otherwise it queues the call on the browser's dispatcher, so any
        /// thread can use this, and returns without waiting. Errors are only logged.
        /// </summary>
        public static void ExecuteBrowserScript(ChromiumWebBrowser browser, string script)
        {
            if (browser != null && !browser.IsDisposed && browser.CanExecuteJavascriptInMainFrame)
            {
                browser.Dispatcher.BeginInvoke((Action)(() =>
                {
                    try
                    {
                        browser.ExecuteScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog("Exception while executing script in browser. Exception: " + ex.Message);
                    }
                }));
            }
        }

        /// <summary>
        /// The script is built inside the queued action, so it reflects ThemeColor at the time the
        /// action runs rather than when it was queued.
        /// </summary>
        public static void SetHtmlColorTheme(ChromiumWebBrowser browser)
        {
            if (browser != null && !browser.IsDisposed && browser.CanExecuteJavascriptInMainFrame)
            {
                browser.Dispatcher.BeginInvoke((Action)(() =>
                {
                    string script = GetHtmlColorThemeScript();
                    try
                    {
                        browser.ExecuteScriptAsync(script);
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog("Exception while setting browser color theme. Exception: " + ex.Message);
                    }
                }));
            }
        }

        /// <summary>
        /// Light calls setStyleIfChngd(0); any other theme sets the style cookie and calls
        /// switch_style(1, swiClrs). These names must exist in the loaded page's JavaScript.
        /// </summary>
        public static string GetHtmlColorThemeScript()
        {
            string script = "setStyleIfChngd(0);";

            if (ThemeColor != ColorTheme.Light)
            {
                script = "set_cookie(style_cookie_name, 1, lifespan_in_days);switch_style(1, swiClrs);";
            }

            return script;
        }

        /// <summary>
        /// Runs once per user, guarded by the RegKeysMigrated flag. The flag is written last, so an
        /// exception partway through skips it and the migration is tried again at the next start.
        /// </summary>
        private void MigrateRegistryKeys()
        {
            try
            {
                if (!RegistryAccess.Get("", "RegKeysMigrated", false))
                {
                    //  Migrate registry keys for options
                    string newKey = RegistryAccess.KeyBasePath;
                    // Replace changes every "G4" in the base path, turning the current key path
                    // into the older key name.
                    string oldKey = newKey.Replace("G4", "SlmUtility-G4");

                    RegistryKey oldReg = Registry.CurrentUser.OpenSubKey(oldKey);

                    if (oldReg != null)
                    {
                        RegistryKey newReg = Registry.CurrentUser.CreateSubKey(newKey);

                        if (newReg != null)
                        {
                            oldReg.CopySubKey(newReg);
                        }
                    }

                    // Also: if there is a subkey under "SlmUtility-G4" besides "RCMG4" it need to be migrated right now over to "G4"
                    string oldSubKey = RegistryAccess.KeyBasePath;
                    // Removing "G4\" gives the parent of the base path, which is passed along with
                    // the old key name to DeleteAllSubkeys.
                    oldSubKey = oldSubKey.Replace("G4\\", "");
                    RegistryAccess.DeleteAllSubkeys("SlmUtility-G4", oldSubKey);

                    RegistryAccess.Set<bool>("", "RegKeysMigrated", true);
                }

                // Runs on every start, outside the migration guard: any MeterUSB subkeys left in
                // the registry are cleared.
                if (RegistryAccess.GetListOfKeys("MeterUSB").Count() > 0)
                {
                    RegistryAccess.DeleteAllSubkeys("MeterUSB", RegistryAccess.KeyBasePath);
                }

            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"Exception occurred in MigrateRegistryKeys(): {ex.Message}");
            }
        }

        /// <summary>
        /// Moves or creates the user's document folder and the machine-wide mnt and Logs folders
        /// under the new name, then rewrites stored folder options that still contain the old name.
        /// Everything shares one try, so the first failure skips the remaining steps.
        /// </summary>
        private void SetNewFolderNames()
        {
            try
            {
                string oldPath, newPath;

                oldPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PCB Lornetro\\SlmUtility-G4\\";
                newPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PCB Lornetro\\G4\\";
                CreateNewFolders(oldPath, newPath);

                oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\SlmUtility-G4\\mnt";
                newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\G4\\mnt";
                CreateNewFolders(oldPath, newPath);

                oldPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\SlmUtility-G4\\Logs";
                newPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\PCB Lornetro\\G4\\Logs";
                CreateNewFolders(oldPath, newPath);

                // The registry value is rewritten before the folder is moved, so InitializeFolders
                // reads the new path even if the move below fails.
                oldPath = RegistryAccess.Get<string>("Options", "DownloadFileSaveFolder", App.DefLdbinFilePath).ToString();
                if (oldPath.Contains("SlmUtility-G4"))
                {
                    newPath = oldPath.Replace("SlmUtility-G4", "G4");
                    RegistryAccess.Set<string>("Options", "DownloadFileSaveFolder", newPath);
                    CreateNewFolders(oldPath, newPath);
                }

                oldPath = RegistryAccess.Get<string>("Options", "XlsxFileSaveFolder", App.DefXlsFilePath).ToString();
                if (oldPath.Contains("SlmUtility-G4"))
                {
                    newPath = oldPath.Replace("SlmUtility-G4", "G4");
                    RegistryAccess.Set<string>("Options", "XlsxFileSaveFolder", newPath);
                    CreateNewFolders(oldPath, newPath);
                }

            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"Exception occurred while renaming old folder paths: {ex.Message}");
            }
        }

        /// <summary>
        /// Does nothing when the new folder already exists, so an old folder is moved only the
        /// first time and is left in place afterwards. Otherwise it moves the old folder if there
        /// is one, or creates an empty new one.
        /// </summary>
        private void CreateNewFolders(string oldPath, string newPath)
        {
            if (!Directory.Exists(newPath))
            {
                // old path might exist
                if (Directory.Exists(oldPath))
                {
                    Directory.Move(oldPath, newPath);
                }
                else
                {
                    Directory.CreateDirectory(newPath);
                }
            }
        }

        /// <summary>
        /// Reads the download and xlsx folder options, derives the ldbin, HVM and slmdl paths from
        /// the download folder, and loads the audio defaults before creating folders.
        /// </summary>
        private void InitializeFolders()
        {
            try
            {
                LogFile.WriteLog("InitializeFolders() - Defining Paths");

                // will be something "....PCB Lornetro\G4\xlsx\"
                DefXlsFilePath = RegistryAccess.Get<string>("Options", "XlsxFileSaveFolder", App.DefXlsFilePath).ToString();

                // will be something "....PCB Lornetro\G4\", so remove the "xlsx\" folder from the path
                App.DefFilesPath = RegistryAccess.Get<string>("Options", "DownloadFileSaveFolder", App.DefFilesPath).ToString();

                // if the ldbin folder was included by user, we need to remove it...
                if (App.DefFilesPath.ToLower().Contains("ldbin"))
                {
                    // Cuts the path at the first "ldbin", found case-insensitively, and saves the
                    // shortened path back: "D:\Data\G4\ldbin\" becomes "D:\Data\G4\".
                    App.DefFilesPath = App.DefFilesPath.Remove(App.DefFilesPath.ToLower().IndexOf("ldbin"));
                    RegistryAccess.Set<string>("Options", "DownloadFileSaveFolder", App.DefFilesPath);
                }

                App.DefLdbinFilePath = App.DefFilesPath + "LDbin\\";
                App.DefHvmFilePath = App.DefFilesPath + "HVM\\";
                App.DefSlmdlFilePath = App.DefFilesPath + "slmdl\\";

                App.DefAudioFileNamePattern = RegistryAccess.Get<string>("Options", "DefaultAudioSaveFileName", App.DefAudioFileNamePattern);
                App.DefAudioInputFolder = RegistryAccess.Get<string>("Options", "DefaultAudioInputFolder", App.DefAudioInputFolder);
                App.DefAudioOutputFolder = RegistryAccess.Get<string>("Options", "DefaultAudioSaveFolder", App.DefAudioOutputFolder);

                // The working audio values start from the registry-backed defaults read above.
                App.AudioFileNamePattern = App.DefAudioFileNamePattern;
                App.AudioInputFileFolder = App.DefAudioInputFolder;
                App.AudioOutputFileFolder = App.DefAudioOutputFolder;

                // Only the folders in this list are created here. Each creation has its own try,
                // so one failure is logged and the rest are still attempted.
                List<string> list = new List<string>();
                list.Add(App.DefAppPath);
                list.Add(App.DefFilesPath);
                list.Add(App.DefLdbinFilePath);
                list.Add(App.DefHvmFilePath);
                list.Add(App.DefXlsFilePath);
                list.Add(App.DefCalHistoryLogFilePath);
                list.Add(App.DefLogFilePath);

                LogFile.WriteLog("InitializeFolders() - Creating Folders");

                foreach (string path in list)
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLog($"Exception occurred trying to create path: {path}{Environment.NewLine}{ex.Message}");
                    }
                }

            }
            catch (Exception ex)
            {
                LogFile.WriteLog($"Exception occurred in InitializeFolders(): {ex.Message}");
            }
            LogFile.WriteLog("InitializeFolders() - Finished");
        }

        /// <summary>
        /// Hooks three sources of unhandled errors and sends each to LogUnhandledException with a
        /// label naming the source.
        /// </summary>
        private void RegisterGlobalExceptionHandling()
        {
            // This catches any exceptions that occur on any separate threads (Tasks) that are not observed to be faulted (executed by await operator without checking for faulted status)
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((s, e) =>
            {
                // ExceptionObject is typed as object; aggregates are flattened so nested inner
                // exceptions are logged as one flat list.
                if (e.ExceptionObject is AggregateException exceptions)
                {
                    exceptions = exceptions.Flatten();

                    LogUnhandledException(exceptions, "AppDomain.CurrentDomain.UnobservedTaskException");
                }
                else
                {
                    Exception ex = (Exception)e.ExceptionObject;

                    LogUnhandledException(ex, "AppDomain.CurrentDomain.UnhandledException");
                }
            });

            // This will catch errors on the main thread of execution.
            Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler((s, e) =>
            {
                // e.Handled is left false, so after logging WPF still applies its default handling
                // of the exception.
                LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
            });

            // Handle errors that occur on other threads after their task completes
            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                // Marking the exception observed stops the runtime from escalating it when the
                // faulted task is collected.
                e.SetObserved();

                AggregateException exeptions = e.Exception.Flatten();

                LogUnhandledException(exeptions, "TaskScheduler.UnobservedTaskException");
            };
        }
        /// <summary>
        /// Writes the full exception text to the log file and, when the G4UnhandledException source
        /// is registered, to the G4EventLog event log. Any failure here, including one from the
        /// source check, shows a message and shuts the application down.
        /// </summary>
        private void LogUnhandledException(Exception ex, string @event)
        {
            try
            {
                StringBuilder errorBuilder = new StringBuilder();

                errorBuilder.AppendLine("An application error occurred. Please contact BrireTo with the following information: ");
                errorBuilder.Append(ex.ToFullExceptionString(int.MaxValue));

                string error = errorBuilder.ToString();

                LogFile.WriteLog(error);

                if (EventLog.SourceExists("G4UnhandledException"))
                {
                    var eventLog = new EventLog("G4EventLog");
                    eventLog.Source = "G4UnhandledException";
                    eventLog.WriteEntry(error, EventLogEntryType.Error);
                }
            }
            catch (Exception eventLogException)
            {
                try
                {
                    MsgBox.Show($"Fatal Non-UI Error. Could not write the error to the event log. Reason: {eventLogException.Message}", "Fatal Non-UI Error", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }
                finally
                {
                    // Runs in finally, so shutdown happens even if the message box itself throws.
                    Application.Current.Shutdown();
                }
            }
        }
    }
}
