/*
 * Translates instrument data files into records and turns those records into spreadsheet tabs,
 * export files, or both. TranslateFile has to run first. It builds the shared loading view model,
 * whose header names the TranslateManager and the loading tab, and it hands back boxed records.
 * CreateTempXlsxFile then routes those records by file type to the SLM or HVM builder, or opens an
 * existing xlsx directly. Each builder asks the manager for a temporary xlsx per record, adds view
 * models to MWVM.MeterCollection, moves or copies files into the export folder, and posts
 * Messenger notices that close the loading tab. For SLM Run records, tonality comes from posting
 * each FFT spectrum to a local HTTP service and parsing its JSON reply into ToneInfo lists stored
 * on the record.
 */
namespace BrireTo.SelmeVex.G4.Models
{
    using CefSharp;
    using BrireTo.SelmeVex.G4;
    using BrireTo.SelmeVex.G4.Core;
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.G4.Utilities;
    using BrireTo.SelmeVex.G4.ViewModels;
    using BrireTo.SelmeVex.LDCommon.Core;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDCommon.Properties;
    using BrireTo.SelmeVex.MelvaNia;
    using BrireTo.SelmeVex.LDTranslateManager;
    using BrireTo.SelmeVex.LDCommon.Utilities;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using LDCommon.Core;
    using LDCommon.Utilities;
    using static BrireTo.SelmeVex.G4.Models.TranslatorModel;

    /// <summary>
    /// Keeps the state that links one translation to the spreadsheet steps that follow it: the main
    /// window view model, the loading tab's view model and the export folder.
    /// </summary>
    public class TranslatorModel : BaseFileModel
    {
        /// <summary>
        /// Provides the tab collection (MeterCollection) and the building numbers used for titles,
        /// so every tab this class opens lands in the main window through it.
        /// </summary>
        private MainWindowViewModel _mainWindowViewModel;
        public MainWindowViewModel MWVM { get => _mainWindowViewModel; set => _mainWindowViewModel = value; }

        public delegate void ProgressBarHandler(TranslatorModel spsheet, string e);
        private string _fileName = string.Empty;
        /// <summary>
        /// Loading view model built by TranslateFile and reused by the later spreadsheet steps,
        /// which read it directly, so TranslateFile must run before CreateTempXlsxFile on the same
        /// instance. Its Header is also the key the Messenger notices use to close the loading tab.
        /// </summary>
        private XlsxFileViewModel tmpXlsxFileViewModel;
        /// <summary>
        /// Default export destination. The HVM and xlsx paths append a file name to it directly,
        /// while the SLM export adds a trailing backslash when it is missing, so the value's ending
        /// matters for HVM names.
        /// </summary>
        private string  exportFolder=string.Empty;

        /// <summary>
        /// Takes the default export folder from App.DefXlsFilePath once, at construction, so later
        /// changes to that setting do not reach an existing instance.
        /// </summary>
        public TranslatorModel(MainWindowViewModel mainWindVM)
        {
            MWVM = mainWindVM;
            exportFolder = App.DefXlsFilePath;
        }

        /// <summary>
        /// Translates one file into records and returns false when translation threw an exception.
        /// records stays null in that case. cancel becomes true if the user cancels the
        /// large-record prompt, and the prompt may also turn showSpreadsheet off and exportToXlsx
        /// on. automerge is used only for HVM100 files.
        /// </summary>
        public bool TranslateFile(string filename, ExportFileType fileType,
            out IList<object> records, out bool cancel, ref bool showSpreadsheet,
            ref bool exportToXlsx, bool automerge = false)
        {
            TranslateManager _TransManager = null;
            IList<SlmRecord> slmData = null;
            IList<HvmRecord> hvmData = null;
            List<string> xlsxFiles = new List<string>();
            List<IList<ToneInfo>> filesTones = new List<IList<ToneInfo>>();
            string header = string.Empty;
            bool success = true;
            records = null;
            cancel = false;
            FileStream fileStream = null;
            // Opens the file for reading and disposes it at once. If the open throws, the method
            // waits 500 ms and carries on either way, so a locked file is not reported here.
            try
            {
                fileStream = File.OpenRead(filename);
            }
            catch (Exception)
            {
                Thread.Sleep(500);
            }
            finally
            {
                if (fileStream != null)
                    fileStream.Dispose();
            }
            // Dispatcher.Invoke blocks until the UI thread has built the loading view model, so
            // header is filled in before the TranslateManager below is created with it.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                var tempStr = Resources.GIDS_BUILDING_SPREADSHEETS;
                // A positive building number is appended to the title, so a second concurrent
                // build shows the resource text followed by " 2".
                int tabNum = MWVM.NextBuildingNumber(string.Empty);
                if (tabNum > 0)
                    tempStr = string.Format("{0} {1}", tempStr, tabNum);

                long len = 0;
                // The file size is passed to the view model. An empty name or a failed FileInfo
                // lookup leaves it at 0 and does not stop the translation.
                try
                {
                    if (!String.IsNullOrEmpty(filename))
                    {
                        FileInfo fi = new FileInfo(filename);
                        len = fi.Length;
                    }
                }
                catch { }
                tmpXlsxFileViewModel = new XlsxFileViewModel(tempStr, "", len, this);
                tmpXlsxFileViewModel.SpreadsheetLoadingDialogMessage = Resources.GIDS_TRANSLATING_FILE;// "Translating File";
                header = tmpXlsxFileViewModel.Header;
            }));
            try
            {
                // The manager is keyed by the loading tab's header. Both progress events go to the
                // overloads below, which forward progress strings to the same loading view model.
                _TransManager = new TranslateManager(header);
                _TransManager.TransMgrProgressEvent += UpdateSpreadsheetProgressBar;
                _TransManager.HvmTransMgrProgressEvent += UpdateSpreadsheetProgressBar;
                MessagePump.SleepWithPump(1000);

                // Marks the cases that may show the large-record prompt below. The two HVM cases
                // never set it, so HVM files never show that prompt.
                bool handled = false;
                switch (fileType)
                {
                    case ExportFileType.Bin:
                        // The SLM binary translation returns a service reply together with the
                        // records. Truncated, Error and MultiRecsSaved replies only show a
                        // message, and the records are still used after any of them.
                        Tuple<ServiceReply, IList<SlmRecord>> tuple = _TransManager.TranslateSlmBinaryData(filename);
                        ServiceReply reply = tuple.Item1;
                        slmData = tuple.Item2;
 
                        switch (reply.Response)
                        {
                            case ServiceResponse.Success:
                                break;
                            case ServiceResponse.Truncated:
                                MsgBox.Show(Resources.GIDS_ldbinFileWasTruncated,
                                    Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                break;
                            case ServiceResponse.Error:
                                MsgBox.Show(Resources.GIDS_ldbinFileHadParseError,
                                    Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                break;
                            case ServiceResponse.MultiRecsSaved:
                                // The multi-record message adds the service's own per-record
                                // status text, reply.Message, after the fixed explanation.
                                MsgBox.Show("This ldbin file contained multiple data records.\nEach data record has been extracted into a seperate file and translated.\nRefer to the messages below for the status of each data record.\n\n" + reply.Message,
                                    Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                break;
                        }

                        // Run-mode records have their tonality computed now. GetTonalityData
                        // writes the tones into the record's FFT entries, so the discarded return
                        // value is not needed to keep them.
                        foreach (var rec in slmData)
                        {
                            if (rec.Mode == InstrumentMode.Run)
                                GetTonalityData(rec);
                        }
                        // Both overloads return true for any list, so this check leaves success as
                        // it is.
                        if (!CheckForValidRunTime(slmData))
                            success = false;

                        // Records are boxed to object so one out parameter can carry SLM or HVM
                        // records. CreateTempXlsxFile casts them back by file type.
                        records = slmData.Select(o => (object)o).ToList();
                        handled = true;
                        break;
                    case ExportFileType.Slmdl:
                        // Legacy SLM files give records directly, with no service reply and no
                        // tonality step.
                        slmData = _TransManager.TranslateLegacySlmdl(filename);
                        if (!CheckForValidRunTime(slmData))
                            success = false;

                        records = slmData.Select(o => (object)o).ToList();
                        handled = true;
                        break;
                    case ExportFileType.Hvm200Csv:
                        // Translates HVM200 data. handled is left false here, so these records
                        // skip the large-record prompt.
                        hvmData = _TransManager.TranslateHvm200BinaryData(filename);
                        if (!CheckForValidRunTime(hvmData))
                            success = false;

                        records = hvmData.Select(o => (object)o).ToList();
                        break;

                    case ExportFileType.Hvm100Csv:
                        // Item1 holds the HVM100 records. Item2 holds a merge message, which is
                        // shown only when automerge is on and the message is not empty.
                        var myTuple = _TransManager.TranslateHvm100BinaryData(filename, automerge);

                        hvmData = myTuple.Item1;
                        records = hvmData.Select(o => (object)o).ToList();
                        if (automerge && !string.IsNullOrEmpty(myTuple.Item2))
                        {
                            MsgBox.Show(myTuple.Item2,
                                        Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        }
                        if (!CheckForValidRunTime(hvmData))
                            success = false;

                        break;
                    default:
                        handled = true;
                        break;
                }
                // The prompt appears only when the caller wants spreadsheets shown, translation
                // succeeded, the case set handled, and there are more than 10 records. With 11
                // records the user is asked, with 10 no one is.
                if (showSpreadsheet && success && handled && records.Count > 10)
                {
                    MessageBoxResult result =
                        MsgBox.Show(Lang.Get("GIDS_LARGE_NUM_OF_RECORDS", records.Count),
                        Resources.GIDS_OPEN_ALL_RECORDS, MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    // Yes keeps the tabs. No switches to export-only, with no tabs and with
                    // spreadsheets written to disk. Cancel, or closing the box, sets cancel.
                    if (result != System.Windows.MessageBoxResult.Yes)
                    {
                        if (result == MessageBoxResult.No)
                        {
                            showSpreadsheet = false;
                            exportToXlsx = true;
                        }
                        else
                        {
                            cancel = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text is built and shown on the UI thread. The chosen message depends
                // on phrases inside the exception message and on the file type.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    string msg = string.Empty;
                    // A "file too large" message is expected to hold a path inside square
                    // brackets. Its folder is shown to the user.
                    if (ex.Message.ToLower().Contains("file too large"))
                    {
                        int begin = 0;
                        int end = 0;
                        msg = Resources.GIDS_fileWithMultRecordsTooLarge;
                        msg += Environment.NewLine + Environment.NewLine;
                        // Takes the text between the first '[' and the first ']' and then cuts it
                        // at the last backslash. A message holding "[C:\out\rec1.xlsx]" adds
                        // "C:\out".
                        begin = ex.Message.IndexOf('[') + 1;
                        end = ex.Message.IndexOf(']');

                        string bracketedPath = ex.Message.Substring(begin, end - begin);
                        msg += bracketedPath.Substring(0, bracketedPath.LastIndexOf('\\'));
                        msg += Environment.NewLine + Environment.NewLine;

                        // The extra note about records marked too large is added only in a 32-bit
                        // process and only when the message contains "one or more".
                        if (!Environment.Is64BitProcess
                            && ex.Message.ToLower().Contains("one or more"))
                        {
                            msg += Resources.GIDS_recordsMarkedTooLarge;
                            msg += Environment.NewLine + Environment.NewLine;
                        }
                        msg += Environment.NewLine;
                    }
                    else if (ExportFileType.Hvm100Csv == fileType || ExportFileType.Hvm200Csv == fileType)
                        msg = Resources.GIDS_HVM_ERROR_TRANSLATING_FILE + Environment.NewLine + Environment.NewLine;
                    else if (ex.Message.ToLower().Contains("firmware is obsolete"))
                        msg = Resources.GIDS_ERROR_TRANSLATING_FILE + Environment.NewLine + Environment.NewLine;
                    else
                        msg = Resources.GIDS_ERROR_TRANSLATING_FILE + Environment.NewLine + Environment.NewLine;

                    MsgBox.Show(msg,
                                  Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    // Resets the cursor, which GetTonalityData may have left set to Wait.
                    Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Arrow;
                }));
                // Any exception makes the result false, and the loading tab is then closed quietly
                // below.
                success = false;
            }
            // No spreadsheet is built after a failed or cancelled translation, so its loading tab
            // is closed here.
            if (!success || cancel)
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", header);
            return success;
        }

        /// <summary>
        /// Dispatches on file type. For SLM files the result is false when an export was asked for
        /// and not every record's spreadsheet was written. The translate manager is created only
        /// when TranslateFile has already set the loading view model.
        /// </summary>
        public bool CreateTempXlsxFile(string binaryFilename, ExportFileType fileType, IList<object> dataRecords, out IList<string> xlsxFiles,
               bool display, bool export, string destFolder = "", bool cmdLineMode=false)
        {
            IList<SlmRecord> slmData = null;
            IList<HvmRecord> hvmData = null;
            TranslateManager _TransManager = null;         
            List<IList<ToneInfo>> filesTones = new List<IList<ToneInfo>>();
            string logEntry = string.Empty;
            bool success = true;
            xlsxFiles = new List<string>();
            // Without a prior TranslateFile there is no loading view model, and the manager stays
            // null.
            if (tmpXlsxFileViewModel != null)
                _TransManager = new TranslateManager(tmpXlsxFileViewModel.Header);
            if (fileType == ExportFileType.Slmdl || fileType == ExportFileType.Bin)
            {
                // The records must be SlmRecord instances for these two types, or the cast throws.
                // The return value of the SLM builder, its tone lists, is not used here.
                slmData = dataRecords.Select(o => (SlmRecord)o).ToList();
                CreateTempXlsxFromSlmRecords(binaryFilename, _TransManager, slmData, ref xlsxFiles, display, export, destFolder, cmdLineMode);
                success = !export || xlsxFiles.Count == slmData.Count;
            }
            else if (fileType == ExportFileType.Hvm100Csv || fileType == ExportFileType.Hvm200Csv)
            {
                try
                {
                    // A failed cast or a builder exception is reported through ShowWarningMessage,
                    // with cmdLineMode choosing between the log and a message box.
                    hvmData = dataRecords.Select(o => (HvmRecord)o).ToList();
                    success = CreateTempXlsxFromHvmRecords(binaryFilename, _TransManager, hvmData, ref xlsxFiles, display, export);
                }
                catch (Exception ex)
                {
                    var msg = string.Format("ProcessHvmRecords threw an exception: {0}", ex.Message);
                    ShowWarningMessage(msg, cmdLineMode);
                }
            }
            else if (fileType == ExportFileType.Xlsx)
            {
                // For an existing xlsx no translation is needed. The file is opened as a tab with
                // display on and export off.
                success = ProcessXlsxFile(binaryFilename, ref xlsxFiles, true, false);
            }
            return success;
        }
        /// <summary>
        /// Returns true for every input, so callers never fail on run time.
        /// </summary>
        private bool CheckForValidRunTime(IList<SlmRecord> dataRecords)
        {
            return true;
        }
        private bool CheckForValidRunTime(IList<HvmRecord> dataRecords)
        {
            return true;
        }

        /// <summary>
        /// Builds one temporary xlsx and heat map per HVM record, then shows it as a tab, exports
        /// it, or both. Returns false if an export or UI step threw. xlsxFiles receives only the
        /// exported paths. The loading tab is closed in finally only when display is set.
        /// </summary>
        private bool CreateTempXlsxFromHvmRecords(string binFilename, TranslateManager transManager,
            IList<HvmRecord> dataRecords, ref IList<string> xlsxFiles,
            bool display, bool export)
        {
            bool success = true;
            IList<string> xlsxFilesList = new List<string>();
            try
            {
                int total = 0;
                int current = 0;
                string logEntry = string.Empty;
                // The progress total is the sum of NumberOfTimeSlots over all records. Progress
                // then advances by each record's HVMSampleData.Count.
                foreach (HvmRecord rec in dataRecords)
                    total += rec.NumberOfTimeSlots;

                // Starts the loading bar at 0 before the first record and pauses 300 ms through
                // MessagePump.
                tmpXlsxFileViewModel.SpreadsheetLoadingProgress = 0;
                MessagePump.SleepWithPump(300);

                int recCnt = 1;
                foreach (var rec in dataRecords)
                {
                    
                        string msgFooter = Resources.GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS;
                    

                        // Animation speed uses integer division. 5000 samples give 2 for plain
                        // records and 83 when FullOba or ThirdOba is set.
                        current += rec.HVMSampleData.Count;
                        if (!(rec.FullOba || rec.ThirdOba))
                            tmpXlsxFileViewModel.ProgressBarAnimationSpeed = rec.HVMSampleData.Count / 2000;
                        else
                            tmpXlsxFileViewModel.ProgressBarAnimationSpeed = rec.HVMSampleData.Count / 60;
                        // Percentage plus 1. With total 400 and current 100 this is (int)(25 + 1)
                        // = 26.
                        int progress = (int)((double)current / total * 100 + 1);
                        tmpXlsxFileViewModel.SpreadsheetLoadingProgress = progress;

                        tmpXlsxFileViewModel.ChangeLoadingMessage(Resources.GIDS_BUILDING_SPREADSHEET_WAIT, msgFooter);

                        // The manager writes the record to a temporary xlsx and returns its path.
                        // An empty path skips the tab and export steps for that record.
                        string tmpXlsxPathFile = transManager.HvmExportToXlsx(rec, XlxsOutputStyle.plain);
                        string displayFileName = tmpXlsxPathFile;
                        MelvaNiaControl heatMap = null;


                        // The heat map control is created on the UI thread for every record,
                        // before the path check, and builds its OBA heat maps from the record and
                        // the temporary file.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            heatMap = new MelvaNiaControl();
                            heatMap.heatmapView.CreateAllObaHeatMaps(rec, tmpXlsxPathFile);
                        }));
                        if (!string.IsNullOrEmpty(tmpXlsxPathFile))
                        {
                            // Tab creation and export run on the UI thread. A ref parameter cannot
                            // be captured in a lambda, so exported paths go into the local list
                            // and are copied to xlsxFiles afterwards.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    try
                                    {
                                        // In a 64-bit process max equals the record's slot count,
                                        // so the warning only appears in a 32-bit process when the
                                        // slots exceed SlmConstants.MaxExcelRows.
                                        int max = Environment.Is64BitProcess ? rec.NumberOfTimeSlots : SlmConstants.MaxExcelRows;
                                        if (rec.NumberOfTimeSlots > max)
                                        {
                                            MsgBox.Show(String.Format(Resources.GIDS_TH_RECS_EXCEEDED, SlmConstants.MaxExcelRows + 1),
                                            Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }
                                        // The tab is added before any export, so it opens the
                                        // temporary file path and not the exported copy.
                                        if (display)
                                        {
                                            XlsxFileViewModel xlsxFileViewModel = new XlsxFileViewModel(rec.FileName, rec, displayFileName, 0, this);
                                            xlsxFileViewModel.ToolTipText = rec.FileName;
                                            xlsxFileViewModel.TabSplitterVisible = true;
                                            MWVM.MeterCollection.Add(xlsxFileViewModel);
                                        }
                                        if (export)
                                        {
                                            string destName = string.Empty;
                                            // recCnt advances only when exporting more than one
                                            // record, so the names become name_1.xlsx, name_2.xlsx
                                            // and so on. A single record keeps the bare name.
                                            if (dataRecords.Count > 1)
                                                destName = exportFolder + System.IO.Path.GetFileNameWithoutExtension(rec.FileName) + string.Format("_{0}", recCnt++) + ".xlsx";
                                            else
                                                destName = exportFolder + System.IO.Path.GetFileNameWithoutExtension(rec.FileName) + ".xlsx";
                                            try
                                            {

                                                // While the name exists, any text from the last "_("
                                                // onward is removed and "_(n)" is appended with n
                                                // counting from 0. If x.xlsx exists, x_(0).xlsx is
                                                // tried, then x_(1).xlsx.
                                                int copyNumber = 0;
                                                while (System.IO.File.Exists(destName))
                                                {
                                                    int lastSuffixIndex = destName.LastIndexOf("_(");
                                                    if (lastSuffixIndex >= 0)
                                                        destName = destName.Substring(0, lastSuffixIndex);
                                                    destName = exportFolder + System.IO.Path.GetFileNameWithoutExtension(destName) + String.Format("_({0})", copyNumber++) + ".xlsx";
                                                }
                                                // With display on, the open tab still uses the
                                                // temporary file, so it is copied. Without display
                                                // it is moved.
                                                if (display)
                                                    System.IO.File.Copy(tmpXlsxPathFile, destName);
                                                else
                                                    System.IO.File.Move(tmpXlsxPathFile, destName);
                                                // The list names the file as written, after any
                                                // renaming, and only once it is written.
                                                xlsxFilesList.Add(destName);
                                                displayFileName = destName;
                                            }
                                            catch (Exception ex)
                                            {
                                                var err = String.Format("{0}\n\nPath: {1}\n\nExc: {2}\n\nLoc: 1001",LDCommon.
                                                    Properties.Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET, destName, ex.Message);
                                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                                {
                                                    MsgBox.Show(err, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                                }));
                                                // A failed copy or move clears success but keeps the
                                                // record's tab, and later records still run.
                                                success = false;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // An exception in the tab or export steps shows a
                                        // component error and closes the loading tab. The loop
                                        // still goes on to the next record.
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            MsgBox.Show(string.Format(
                                                Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8710) + ex.Message, Resources.GIDS_WARNING, MessageBoxButton.OK
                                            , MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }));
                                        App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                                        success = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        MsgBox.Show(LDCommon.Properties.Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER + ex.Message, Resources.GIDS_WARNING, MessageBoxButton.OK
                                        , MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                    }));
                                    App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                                    success = false;
                                }
                            }));
                            // The shared list is assigned after every record with a path, so the
                            // caller receives all exports gathered so far.
                            xlsxFiles = xlsxFilesList;
                        }

                    
                }
            }
             catch (Exception ex2)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MsgBox.Show("Exception occurred in TranslatorModel.cs, ProcessHvmRecords(): " + ex2.Message,
                                Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }));
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                success = false;
            }
            finally
            {
                // Always posts "File Translation Has Completed". The loading tab is closed here
                // only when display was requested.
                App.Messenger.NotifyColleagues("File Translation Has Completed", "");
                if (display)
                    App.Messenger.NotifyColleagues("Close the tab specified by the index", tmpXlsxFileViewModel.Header);
            }

            return success;
        }

        /// <summary>
        /// Opens an existing xlsx as a tab. The path is always added to xlsxFiles. With export set,
        /// the tab is given a name inside exportFolder, but no file is copied there.
        /// </summary>
        private bool ProcessXlsxFile(string binFilename,  ref IList<string> xlsxFiles,
            bool display = true, bool export = false)
        {
            bool success = true;
            try
            {
                string msgFooter;
                string dispFilename = string.Empty;
                msgFooter = Resources.GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS;

                var tmpXlsxPathFile = binFilename;
                string displayFileName = tmpXlsxPathFile;
                
                // An empty path adds nothing and returns true.
                if (!String.IsNullOrEmpty(tmpXlsxPathFile))
                {
                    xlsxFiles.Add(tmpXlsxPathFile);
                   
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            try
                            {
                                if (export)
                                {

                                    string destFolder = string.Empty;

                                    // exportFolder is joined to the bare file name with no
                                    // separator added, so the folder value must end with one.
                                    destFolder = exportFolder + System.IO.Path.GetFileNameWithoutExtension(binFilename) + ".xlsx";
                                    try
                                    {
                                        displayFileName = destFolder;
                                    }
                                    catch (Exception ex)
                                    {
                                        var err = String.Format("{0}\n\nPath: {1}\n\nExc: {2}\n\nLoc: 1002", LDCommon.
                                                    Properties.Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET, destFolder, ex.Message);
                                        Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            MsgBox.Show(err, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                        }));
                                        success = false;
                                    }
                                }
                                if (display)
                                {
                                    // The tab title is the file name without extension, and the
                                    // tooltip shows the full path.
                                    XlsxFileViewModel xlsxFileViewModel = new XlsxFileViewModel(Path.GetFileNameWithoutExtension(binFilename), displayFileName, 0, this);
                                    xlsxFileViewModel.ToolTipText = binFilename;
                                    xlsxFileViewModel.TabSplitterVisible = true;
                                    MWVM.MeterCollection.Add(xlsxFileViewModel);
                                }
                            }
                            catch (Exception ex)
                            {
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    MsgBox.Show(string.Format(
                                        Resources.GIDS_ERROR_SOFTWARE_COMPONENT, 8710) + ex.Message, Resources.GIDS_WARNING, MessageBoxButton.OK
                                    , MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                }));
                                App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                                success = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MsgBox.Show(LDCommon.Properties.Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER + ex.Message, Resources.GIDS_WARNING, MessageBoxButton.OK
                                , MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                            }));
                            App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                            success = false;
                        }
                    }));
                }
            }

            catch (Exception ex2)
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MsgBox.Show("Exception occurred in TranslatorModel.cs, ProcessHvmRecords(): " + ex2.Message,
                                Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }));
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                success = false;
            }
            return success;
        }
        /// <summary>
        /// Builds one temporary xlsx per SLM record, moves it into the export folder when export is
        /// set, and opens an xlsx or FFT tab when display is set. tonesList is never assigned, so
        /// null is returned. The finally block always closes the loading tab and posts the
        /// completion notices.
        /// </summary>
        private IList<IList<ToneInfo>> CreateTempXlsxFromSlmRecords(string filename, TranslateManager transManager,
            IList<SlmRecord> dataRecords, ref IList<string> xlsxFiles,
            bool display, bool export, string destFolder = "", bool cmdLineMode = false)
        {
            IList<IList<ToneInfo>> tonesList = null;
            IList<string> xlsxFileList = new List<string>();  
            try
            {
                tmpXlsxFileViewModel.SpreadsheetLoadingProgress = 0;
                MessagePump.SleepWithPump(300);
                int recordNumber = 1;
                int total = 0;
                int current = 0;
                bool cachedData = false;
                string logEntry = string.Empty;

                // Only Ltd records add to the progress total. If any record is in another mode,
                // cachedData turns the bar indeterminate for the whole run.
                foreach (SlmRecord rec in dataRecords)
                {
                    if (rec.Mode == InstrumentMode.Ltd)
                    {
                        total += rec.GetEventTimeHistoryCount();
                        total += rec.GetTimeHistoryCount();
                    }
                    else
                    {
                        cachedData = true;
                        tmpXlsxFileViewModel.ProgressBarIndeterminate = true;
                    }
                }

                
                  // When exporting without showing tabs, the loading tab is retitled with the
                  // exporting text and the next building number for that title.
                  if (!display & export)
                  {
                      string xlsxTitle = LDCommon.Properties.Resources.GIDS_exportingSpreadsheets;
                      int tabNum = MWVM.NextBuildingNumber(LDCommon.Properties.Resources.GIDS_exportingSpreadsheets);
                      if (tabNum > 0)
                          xlsxTitle = string.Format("{0} {1}", LDCommon.Properties.Resources.GIDS_exportingSpreadsheets, tabNum);
                      tmpXlsxFileViewModel.Header = xlsxTitle;
                  }

                foreach (var rec in dataRecords)
                {
                    
                        string msgFooter = string.Empty;
                        
                        // Each record adds its event and time-history counts. 10000 rows give an
                        // animation speed of 10000 * 0.0002 + 4 = 6, and with current 250 of a
                        // 1000 total, progress is 27.
                        if (!cachedData)
                        {
                            int recordTotal = rec.GetEventTimeHistoryCount() + rec.GetTimeHistoryCount();
                            current += recordTotal;
                            tmpXlsxFileViewModel.ProgressBarAnimationSpeed = recordTotal * 0.0002 + 4; //This controls the animation look that we get when loading a file from local disk     
                            tmpXlsxFileViewModel.SpreadsheetLoadingProgress = (int)((double)current / total * 100 + 2);
                            
                        }
                        else
                        {
                            tmpXlsxFileViewModel.ProgressBarAnimationSpeed = 2; //This controls the animation look that we get when loading a file from local disk     
                            tmpXlsxFileViewModel.SpreadsheetLoadingProgress = (int)((double)current / total * 100 + 2);
                        }
                        // Only Ltd records add the footer saying the user may wait for other
                        // spreadsheets.
                        if (rec.Mode == InstrumentMode.Ltd)
                            msgFooter = Resources.GIDS_MAY_WAIT_FOR_OTHER_SPREADSHEETS;
                        // With several records the message shows the record number and the count,
                        // for example record 2 of 5, worded for export or for building.
                        if (dataRecords.Count > 1)
                        {
                            if (export)
                                tmpXlsxFileViewModel.ChangeLoadingMessage(Lang.Get("GIDS_EXPORTING_MULTIPLE_RECORDS", recordNumber, dataRecords.Count), msgFooter);
                            else
                                tmpXlsxFileViewModel.ChangeLoadingMessage(Lang.Get("GIDS_BUILDING_MULTIPLE_RECORDS", recordNumber, dataRecords.Count), msgFooter);
                        }
                        else
                            tmpXlsxFileViewModel.ChangeLoadingMessage(Resources.GIDS_BUILDING_SPREADSHEET_WAIT,
                                msgFooter);
                        
                        // An empty temporary path skips the UI and export steps, but recordNumber
                        // still advances.
                        string tmpXlsxPathFile = transManager.SlmExportToXlsx(rec, XlxsOutputStyle.plain);
                        string displayFileName = tmpXlsxPathFile;

                        if (!String.IsNullOrEmpty(tmpXlsxPathFile))
                        {
                            // The UI-thread block exports first and then opens the tab, so a tab
                            // for an exported record opens the moved file at its final path.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                
                                try
                                {
                                    if (export )
                                    {

                                        string destName= string.Empty;
                                        // A non-empty destFolder argument replaces exportFolder,
                                        // and a trailing backslash is added when missing before
                                        // names are joined.
                                        string outFolder = exportFolder;
                                        if (!string.IsNullOrEmpty(destFolder))
                                            outFolder = destFolder;
                                        if (!outFolder.EndsWith("\\"))
                                            outFolder+="\\";
                                        if (dataRecords.Count > 1)
                                        {
                                            // With several records the name is built from the
                                            // serial number padded to seven digits and the
                                            // record's data file name. Serial 1234 gives
                                            // SLM_0001234_ followed by the data file name and
                                            // .xlsx.
                                            string sn = rec.SerialNumber.ToString().PadLeft(7, '0');
                                            destName = outFolder + "SLM_" + sn + "_" + rec.DataFileName + ".xlsx";
                                            // This first pass adds "_1" up to "_49" before the
                                            // extension. The "_(n)" loop below handles any name
                                            // that still exists.
                                            destName = CheckForDuplicateFileNames(destName);
                                        }
                                        else
                                            destName = outFolder + System.IO.Path.GetFileNameWithoutExtension(filename) + ".xlsx";
                                        
                                        try
                                        {
                                            
                                            int copyNumber = 0;
                                            // Same renaming as the HVM path. x.xlsx becomes
                                            // x_(0).xlsx, then x_(1).xlsx, until a free name is
                                            // found.
                                            while (System.IO.File.Exists(destName))
                                            {
                                                int lastSuffixIndex = destName.LastIndexOf("_(");
                                                if (lastSuffixIndex >= 0)
                                                    destName = destName.Substring(0, lastSuffixIndex);
                                                destName = outFolder + System.IO.Path.GetFileNameWithoutExtension(destName) + String.Format("_({0})", copyNumber++) + ".xlsx";
                                            }
                                            // The temporary file is moved, never copied, so
                                            // displayFileName must switch to destName for the tab
                                            // to find it.
                                            System.IO.File.Move(tmpXlsxPathFile, destName);
                                            xlsxFileList.Add(destName);
                                            displayFileName = destName;
                                            // In command-line mode each export is logged without
                                            // the warning prefix.
                                            if (cmdLineMode)
                                                LogFile.WriteFileExportLog(string.Format("...Exported file written to {0}", destName), false, false);
                                        }
                                        catch (Exception ex)
                                        {
                                            string msg= String.Format("{0}\n\nPath: {1}\n\nExc: {2}\n\nLoc: 1003",LDCommon.
                                                Properties.Resources.GIDS_FAILED_TO_EXPORT_SPREADSHEET, destName, ex.Message);
                                            // A failed move is only reported. displayFileName
                                            // keeps the temporary path and the record is left out
                                            // of xlsxFiles.
                                            ShowWarningMessage(msg,cmdLineMode);
                                        }
                                    }
                                    // Ltd and Pt records become xlsx tabs and Run records become
                                    // FFT tabs. Other modes get no tab.
                                    switch (rec.Mode)
                                    {
                                        case InstrumentMode.Ltd:
                                        case InstrumentMode.Pt:
                                            try
                                            {
                                                // Truncation notices are passed as information
                                                // (warning false), so they appear with the info
                                                // title or the "### " log prefix.
                                                if (rec.TimeHistoryTruncated)
                                                {
                                                    var warn = string.Format(Resources.GIDS_TH_RECS_EXCEEDED, SlmConstants.MaxExcelRows + 1);
                                                    ShowWarningMessage(warn, cmdLineMode, false);
                                                }
                                                if (rec.EventTimeHistoryTruncated)
                                                {
                                                    var warn = string.Format(Resources.GIDS_ETH_RECS_EXCEEDED, SlmConstants.MaxExcelRows + 1);
                                                    ShowWarningMessage(warn, cmdLineMode,false);
                                                }
                                                if (display)
                                                {
                                                    // The tab header comes from GetUniqueFileName, so
                                                    // repeated records get a " (n)" suffix and never
                                                    // share a header.
                                                    XlsxFileViewModel xlsxFileViewModel = new XlsxFileViewModel(GetUniqueFileName(rec), rec, displayFileName, 0, this);
                                                    xlsxFileViewModel.ToolTipText = rec.DataFileName;
                                                    MWVM.MeterCollection.Add(xlsxFileViewModel);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                string msg = string.Format(
                                                    Resources.GIDS_ERROR_SOFTWARE_COMPONENT,8710)
                                                    + ex.Message;
                                                ShowWarningMessage(msg, cmdLineMode);

                                                App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                                            }
                                            break;
                                        case InstrumentMode.Run:
                                            if (display)
                                            {
                                                // tonesList is still null here. Any tones reach the
                                                // FFT tab through the record, where GetTonalityData
                                                // stored them during TranslateFile.
                                                FftFileViewModel fftFileViewModel = new FftFileViewModel(GetUniqueFileName(rec), rec, displayFileName, tonesList, this);
                                                fftFileViewModel.ToolTipText = filename;
                                                MWVM.MeterCollection.Add(fftFileViewModel);
                                            }
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    string msg = LDCommon.Properties.Resources.GIDS_ERROR_WRITING_DATA_TO_VIEWER
                                        + ex.Message;
                                    ShowWarningMessage(msg, cmdLineMode);

                                    App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
                                }
                                
                            }));
                            // As in the HVM builder, the local list stands in for the ref
                            // parameter, which a lambda cannot capture.
                            xlsxFiles = xlsxFileList;
                        }
                            
                  
                    // Counts every record, with or without a temporary path, so the "record n of
                    // m" message keeps its place.
                    recordNumber++;
                }
            }
            catch (Exception ex2)
            {
                // An exception outside the per-record UI block stops the loop, is reported, and
                // closes the loading tab. The finally block still runs.
                string msg = string.Format("Exception occurred in TranslateFile(): {0}",
                    ex2.Message);

                ShowWarningMessage(msg, cmdLineMode);
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", tmpXlsxFileViewModel.Header);
            }
            finally
          
            {
                
                // These three notices are sent whatever happened in the loop. They end the
                // translation and close the loading tab named by its header.
                App.Messenger.NotifyColleagues("File Translation Has Completed", "");
                App.Messenger.NotifyColleagues("Close the tab specified by the index", tmpXlsxFileViewModel.Header);
                App.Messenger.NotifyColleagues("Spreadsheet Has Completed Loading", tmpXlsxFileViewModel.Header);
               
            }

            return tonesList;
        }

        /// <summary>
        /// Routes a message to the export log in command-line mode and to a message box on the UI
        /// thread otherwise. The warning flag picks "!!!! " or "### " as the log prefix and the
        /// Warning or Information style for the box.
        /// </summary>
        private void ShowWarningMessage(string msg,bool cmdLineMode, bool warning=true)
        {
            if (cmdLineMode)
            {
                var pre = warning ? "!!!! " : "### ";
                msg = pre + msg + "\r\n";
                LogFile.WriteFileExportLog(msg, false, true);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if(warning)
                        MsgBox.Show(msg, Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    else
                        MsgBox.Show(msg, Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }));
            }
        }

        private string GetUniqueFileName(SlmRecord slmRec)
        {
            return GetUniqueFileName(slmRec.SerialNumber.ToString(), slmRec.DataFileName);
        }

        /// <summary>
        /// Starts from "serial dataFile" and checks it against every tab header in MeterCollection.
        /// On a match it tries "serial dataFile (1)", then "(2)", until no header matches.
        /// </summary>
        private string GetUniqueFileName(string serNum, string dataFileName)
        {
            int count = 0;
            bool found = false;
            string uniqueName = serNum + " " + dataFileName;
            while (!found)
            {
                found = true;
                foreach (var vm in MWVM.MeterCollection)
                {
                    if (uniqueName == vm.Header)
                    {
                        found = false;
                        break;
                    }
                }
                if (!found)
                    uniqueName = String.Format("{0} {1} ({2})", serNum, dataFileName, ++count);
            }
            return uniqueName;
        }

        /// <summary>
        /// Inserts "_1" through "_49" before the last '.' until the name is free. If all of them
        /// exist, the "_49" name is returned anyway. "a.xlsx" becomes "a_1.xlsx" first.
        /// </summary>
        private string CheckForDuplicateFileNames(string pathAndFilename)
        {
            int cnt = 1;
            string newPathAndFilename = pathAndFilename;
            int insertLocation = pathAndFilename.LastIndexOf('.');
            while(File.Exists(newPathAndFilename) && cnt < 50)
            {
                newPathAndFilename = pathAndFilename.Insert(insertLocation, "_"+cnt.ToString());
                cnt++;
            }
            return newPathAndFilename;
        }

        /// <summary>
        /// Handler for the SLM progress event. It forwards the manager's progress string and does
        /// nothing before a loading view model exists.
        /// </summary>
        void UpdateSpreadsheetProgressBar(SlmExportXlsx spsheet, string e)
        {
            string progressStr = e;
            if (tmpXlsxFileViewModel != null)
                tmpXlsxFileViewModel.SetLoadingProgressBarValue(progressStr);
        }

        /// <summary>
        /// The same forwarding for the HVM progress event, which has its own sender type.
        /// </summary>
        void UpdateSpreadsheetProgressBar(HvmExportXlsx spsheet, string e)
        {
            string progressStr = e;
            if (tmpXlsxFileViewModel != null)
                tmpXlsxFileViewModel.SetLoadingProgressBarValue(progressStr);
        }

        /// <summary>
        /// Uses the record's own tone-seek delta and regression range for the analysis.
        /// </summary>
        public IList<IList<ToneInfo>> GetTonalityData(SlmRecord rec)
        {
            float delta = rec.GetFftToneSeekDelta();
            float range = rec.GetFftRegressionRange();
            return GetTonalityData(rec, delta, range);
        }

        /// <summary>
        /// Sends the overall spectrum and then each FFT history spectrum to the tonality service.
        /// Each non-empty tone list goes into the result and onto the matching FFT entry of the
        /// record. The cursor shows Wait for the duration.
        /// </summary>
        public IList<IList<ToneInfo>> GetTonalityData(SlmRecord rec, float delta, float range)
        {
            IList<IList<ToneInfo>> result = new List<IList<ToneInfo>>();
            IList<ToneInfo> tones = new List<ToneInfo>();
            IList<IList<float>> fileData = new List<IList<float>>();

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Wait;
            }));
            if (rec != null)
            {
                // One more value than the FFT line count is read per spectrum. For a count of 400,
                // 401 values go into each row.
                uint numLines = (uint)rec.GetFftNumLines() + 1;
                
                {
                    try
                    {
                        if (numLines > 0)
                        {
                            IList<float> Data = new List<float>();
                            float temp = 0;
                            // Row 0 of fileData is the overall spectrum at level Z without
                            // conversion.
                            for (int j = 0; j < numLines; ++j)
                            {
                                temp = rec.FftOverall.GetData(FftLevel.Z, j, VsqConvert.No);
                                Data.Add(temp);
                            }
                            fileData.Add(Data);
                            //Extract data
                            for (int i = 0; i < rec.FftHistory.Count; i++)
                            {
                                // Each FFT history entry then adds one row, so fileData has 1 +
                                // FftHistory.Count rows unless reading throws.
                                Data = new List<float>();
                                for (int j = 0; j < numLines; ++j)
                                {
                                    temp = rec.FftHistory[i].GetData(FftLevel.Z, j, VsqConvert.No);
                                    Data.Add(temp);
                                }
                                fileData.Add(Data);
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        // A read error shows the corrupted-data message and resets the cursor.
                        // Rows collected before the error are still analysed below.
                        MsgBox.Show(Resources.GIDS_FFT_DATA_CORRUPTED + ex.Message,Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Arrow;
                        }));
                        
                    }

                    int freqSpan = rec.GetFftFrequencySpan();
                    int lines = rec.GetFftNumLines();
                    float window = rec.GetFftWindowCorrection();
                    bool first = true;
                    int fileDataIndex = 0;
                    foreach (IList<float> file in fileData)
                    {
                        // Each value is written with invariant-culture ToString and followed by
                        // '+'. Values 40.5, 41 and 39.25 give "40.5+41+39.25+".
                        StringBuilder sb = new StringBuilder();
                        for (int j = 0; j < numLines; ++j)
                        {
                            sb.AppendFormat("{0:F1}+", (file[j]).ToString(CultureInfo.InvariantCulture.NumberFormat));
                        }
                        string floats = sb.ToString();

                        // One service call per row. Rows that yield no tones are left out of
                        // result, so result indexes do not line up with FFT rows.
                        tones = GetTonalityDataFromHLD(freqSpan, lines, window, delta, range, floats);
                        if (tones.Count > 0)
                        {
                            result.Add(tones);
                            // Row 0 is the overall spectrum and each later row the next history
                            // entry, whether or not the rows before it have tones.
                            if (first)
                            {
                                rec.FftOverall.ToneInfo = tones;
                            }
                            else
                            {
                                if (fileDataIndex < rec.FftHistory.Count)
                                {
                                    rec.FftHistory[fileDataIndex].ToneInfo = tones;
                                }
                            }
                        }
                        // The index stays 0 after the overall row and then rises once per history
                        // row. Rows [overall, h0, h1] map to FftOverall, FftHistory[0] and
                        // FftHistory[1].
                        if (!first)
                            fileDataIndex++;
                        first = false;
                    }
                }
            }

            // Restores the normal cursor on the UI thread before returning.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Application.Current.MainWindow.Cursor = System.Windows.Input.Cursors.Arrow;
            }));

            return result;
        }

        /// <summary>
        /// Posts spectrum settings and values to the local service and parses its reply into
        /// ToneInfo objects. Returns an empty list when no reply holds tones, and a two-entry list
        /// when exactly one tone comes back.
        /// </summary>
        public IList<ToneInfo> GetTonalityDataFromHLD(int frqSpan, int lines, float window, float toneSeekDelta, float regRange, string floatsStr)
        {
            bool gotData = false;
            IList<ToneInfo> tonalities = new List<ToneInfo>();
            byte[] result = null;
            string msg = null;
            // Up to three attempts. A thrown request, or a reply with neither "tone" nor
            // "Success", uses one attempt.
            int tries = 3;
            while (!gotData)
            {
                if (tries == 0)
                    break;
                try
                {
                    // The service listens on localhost at App.SetupManagerPort. The query string
                    // selects the tonality call.
                    WebRequest wreq = WebRequest.Create(string.Format(@"http://localhost:{0}/getData.json?getTonality1996=1", App.SetupManagerPort));
                    wreq.Method = "POST";

                    using (Stream s = wreq.GetRequestStream())
                    {
                        StringBuilder sb = new StringBuilder();
                        // The body is a form-style string. NumLines is sent as lines + 1 to match
                        // the value count in floatsStr. Decimal values use the invariant culture
                        // so the decimal point is always '.'.
                        sb.Append(string.Format("FreqSpan={0}&", frqSpan));
                        sb.Append(string.Format("NumLines={0}&", lines + 1));
                        sb.Append(string.Format(CultureInfo.InvariantCulture.NumberFormat, "Window={0}&", window));
                        sb.Append(string.Format(CultureInfo.InvariantCulture.NumberFormat, "ToneSeekDelta={0}&", toneSeekDelta));
                        sb.Append(string.Format(CultureInfo.InvariantCulture.NumberFormat, "RegressionRange={0}&", regRange));
                        sb.Append(string.Format("floats={0}", floatsStr));

                        string sendStr = sb.ToString();
                        // ASCII encodes one byte per character, so the string length equals the
                        // byte count written.
                        int len = sendStr.Length;

                        byte[] sendBytes = Encoding.ASCII.GetBytes(sendStr);
                        s.Write(sendBytes, 0, len);
                        s.Flush();
                    }
                    using (WebResponse res = wreq.GetResponse())
                    {
                        using (Stream s = res.GetResponseStream())
                        {
                            Thread.Sleep(100);
                            // The buffer is sized from Content-Length, and reads loop until that
                            // many bytes have arrived.
                            result = new byte[res.ContentLength];
                            int totalRead = 0;
                            while (totalRead < res.ContentLength)
                            {
                                totalRead += s.Read(result, totalRead, (int)(res.ContentLength - totalRead));
                            }
                        }
                    }
                }
                catch (Exception)
                {

                    // A failed attempt shows a warning every time, so three failures show three
                    // boxes before the loop ends.
                    tries--;
                    MsgBox.Show(Lang.Get("GIDS_UNABLE_TO_GET_TONALITY_DATA") + " Error #8701",
                        Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }

            if (result != null)
                {
                    // A reply containing "tone" is parsed as JSON. "Success" alone means the call
                    // worked and found no tones.
                    msg = Encoding.UTF8.GetString(result);
                    if (msg.Contains("tone"))
                    {
                        // Keys tone0, tone1 and so on are read up to the object's property count.
                        // A missing key is skipped, with no entry added for it.
                        JObject obj = JObject.Parse(msg);
                        int count = obj.Count;
                        tonalities.Clear();
                        for (int i = 0; i < count; ++i)
                        {
                            ToneInfo t = new ToneInfo();
                            string tone = string.Format("tone{0}", i);
                            if (obj[tone] != null)
                            {
                                
                                // Each tone is one comma-separated string of 18 fields. Float
                                // fields that fail to parse become SlmConstants.InvalidVal and
                                // integer fields become 0.
                                string[] toneData = obj[tone].ToString().Split(',');
                                float temp=0;
                                 int tempi = 0;
                                t.ToneNum = i;
                                t.ToneFreq = float.TryParse(toneData[0], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.ToneLevel = float.TryParse(toneData[1], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.MaskingNoise = float.TryParse(toneData[2], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.CriticalBw = float.TryParse(toneData[3], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.Audibility = float.TryParse(toneData[4], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.Adjustment = float.TryParse(toneData[5], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.Bw3dB = float.TryParse(toneData[6], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.BwEff = float.TryParse(toneData[7], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                // Flag fields are false only for the exact text "0". Any other
                                // text counts as true.
                                t.Is3dBBwOk = (toneData[8] == "0" ? false : true);
                                t.IsEffBwOk = (toneData[9] == "0" ? false : true);
                                t.IsRegLineValid = (toneData[10] == "0" ? false : true);
                                t.RegLineStart = int.TryParse(toneData[11], out tempi) ? tempi : 0;
                                t.RegLineEnd = int.TryParse(toneData[12], out tempi) ? tempi : 0;
                                t.Slope = float.TryParse(toneData[13], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.Intercept = float.TryParse(toneData[14], NumberStyles.Any, CultureInfo.InvariantCulture, out temp) ? temp : SlmConstants.InvalidVal;
                                t.ToneIndex = int.TryParse(toneData[15], out tempi) ? tempi : 0;
                                t.CritBandStart = int.TryParse(toneData[16], out tempi) ? tempi : 0;
                                t.CritBandEnd = int.TryParse(toneData[17], out tempi) ? tempi : 0;
                                tonalities.Add(t);
                            }
                        }
                        // Parsed tones end the loop, even when no keys matched and the list is
                        // empty.
                        gotData = true;
                    }
                    else if (msg.Contains("Success"))
                    {
                        gotData = true;
                    }
                    else
                    {
                        // A reply without tone data uses one attempt and waits 500 ms before
                        // retrying.
                        tries--;
                        Thread.Sleep(500);
                    }

                }
            }
            // A single tone is added a second time, so callers get two entries that refer to the
            // same ToneInfo object.
            if (tonalities.Count == 1)
                tonalities.Add(tonalities[0]);

            return tonalities;
        }

        /// <summary>
        /// Opens an IPv4 TCP connection to the given address and port, sends the bytes, and reads
        /// one reply of up to 7024 bytes. It returns true whenever no exception is thrown.
        /// </summary>
        public bool UploadFile(string ipadd, int port, byte[] byteArray)
        {
            Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint point = new IPEndPoint(IPAddress.Parse(ipadd), port);
            sock.Connect(point);

            byte[] inByte = new byte[7024];

            // A short send shows an error box, and the method still goes on to read the reply.
            int outByteSent = sock.Send(byteArray, byteArray.Length, SocketFlags.None);
            if (outByteSent < byteArray.Length)
            {
                MsgBox.Show(Resources.GIDS_ERROR_SENDING_PROPERTY_FILE,Resources.GIDS_WARNING, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }

            // A single Receive call reads one chunk of at most the buffer size. The ASCII decode
            // covers the whole buffer, unused zero bytes included.
            int inByteSent = sock.Receive(inByte);
            string msg = Encoding.ASCII.GetString(inByte);
            return true;
        }
    }
}
