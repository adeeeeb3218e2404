/*
 * Lets the PC drive a connected meter's front panel and download its data files. Most front-panel
 * methods post one SDK command string through meterModel.PostCommandToHLD to IpAddress and Port,
 * then block the calling thread so the meter can act before the next press. DownloadFiles marks
 * the selected entries of MeasDataFileList and refuses a selection whose modes differ. It then
 * writes each file to a generated path, by a polled ZModem transfer for analog or serial links to
 * non-HVM meters and by a stream transfer otherwise. Progress reaches the UI through
 * Dispatcher.BeginInvoke, and the finally block clears the marks, ends the download and hands
 * non-raw files to OnTranslateAndProcessFile.
 */
using CefSharp;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDTranslateManager;
using NodaTime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        // PUBLIC Methods

        #region Meter Commands
        /// <summary>
        /// Runs a meter commmand to represent a a softkey press on the actual meter.
        /// </summary>
        public void MeterRunCommand()
        {
            // The out result and the bool from PostCommandToHLD are not used here;
            // MeterPauseCommand and MeterNoEnterCommand are the front-panel methods that return
            // whether the post succeeded.
            Newtonsoft.Json.Linq.JObject commandResult = null;
            // Uses the sendCommand function, whereas the key-press methods below use
            // sendKeyCommand; the id is formatted straight into the query string, giving
            // "/sdk?func=sendCommand&id=256".
            string runCommand = string.Format("/sdk?func=sendCommand&id={0}", 256);
            meterModel.PostCommandToHLD(IpAddress, Port, runCommand, "Success", out commandResult);

            // A fixed 300 ms wait instead of cmdDelay; it blocks whichever thread called this
            // method.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Runs a meter command to stop measurements on the actual meter.
        /// </summary>
        public void MeterStopCommand()
        {
            Newtonsoft.Json.Linq.JObject commandResult = null;
            string stopCommand = string.Format("/sdk?func=sendCommand&id={0}", 257);
            meterModel.PostCommandToHLD(IpAddress, Port, stopCommand, "Success", out commandResult);

            // Waits cmdDelay after the post so a quick run of front-panel calls reaches the meter
            // one at a time.
            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Unlike MeterStoreButton, this goes through meterModel.StoreCommand and returns its task.
        /// The handler given to TaskUtility.Catch shows the exception text after the resource
        /// message and supplies an empty JObject as the result.
        /// </summary>
        public Task MeterStoreCommand()
        {
            return TaskUtility.Catch<Newtonsoft.Json.Linq.JObject, Exception>(meterModel.StoreCommand(),
                            (Exception err) =>
                            {
                                MsgBox.Show(
                                    BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_ERROR_STORING_FILE_ON_METER + err.Message,
                                    "Error Storing",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error,
                                    MessageBoxResult.None,
                                    WindowStyle.None,
                                    MsgBox.DontShowList.ShowAlways);

                                // The empty JObject is the fallback value that callers of the
                                // returned task see after an error.
                                return new Newtonsoft.Json.Linq.JObject();
                            });
        }

        /// <summary>
        /// Sends the store action as a key press through sendKeyCommand, then waits cmdDelay; the
        /// result of the post is not kept.
        /// </summary>
        public void MeterStoreButton()
        {
            Newtonsoft.Json.Linq.JObject storeResults = null;
            string storeCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 55);
            meterModel.PostCommandToHLD(IpAddress, Port, storeCmd, "Success", out storeResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to pause measurements on the actual meter.
        /// </summary>
        public bool MeterPauseCommand()
        {
            string pauseCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 56);
            // The default key command is replaced by a sendCommand path when the connected model
            // is a 831C, so the two families receive different requests for the same action.
            if (meterModel.Is831C())
            {
                pauseCmd = "/sdk?func=sendCommand&id=276";
            }
            Newtonsoft.Json.Linq.JObject pauseResults = null;
            // The result is returned so a caller can tell whether the meter accepted the pause.
            bool success = meterModel.PostCommandToHLD(IpAddress, Port, pauseCmd, "Success", out pauseResults);

            // The wait happens whether the post succeeded or not.
            Thread.Sleep(cmdDelay);
            return success;
        }

        /// <summary>
        /// Runs a meter command to represent a <-|-> softkey press on the actual meter.
        /// </summary>
        public void MeterLeftButtonCommand()
        {
            Newtonsoft.Json.Linq.JObject scrollLeftResults = null;
            // Follows the same steps as the other key methods: format the key id into a
            // sendKeyCommand path, post it, ignore the response, then wait cmdDelay.
            string scrollLeftCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 106);
            meterModel.PostCommandToHLD(IpAddress, Port, scrollLeftCmd, "Success", out scrollLeftResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent a up-down softkey press on the actual meter.
        /// </summary>
        public void MeterUpButtonCommand()
        {
            Newtonsoft.Json.Linq.JObject scrollUpResults = null;
            string scrollUpCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 105);
            meterModel.PostCommandToHLD(IpAddress, Port, scrollUpCmd, "Success", out scrollUpResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent a <-|-> softkey press on the actual meter.
        /// </summary>
        public void MeterRightButtonCommand()
        {
            Newtonsoft.Json.Linq.JObject scrollRightResults = null;
            // This is the same key id that MeterNoEnterCommand sends as its first step.
            string scrollRightCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 107);
            meterModel.PostCommandToHLD(IpAddress, Port, scrollRightCmd, "Success", out scrollRightResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent a up-down softkey press on the actual meter.
        /// </summary>
        public void MeterDownButtonCommand()
        {
            Newtonsoft.Json.Linq.JObject scrollDownResults = null;
            string scrollDownCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 109);
            meterModel.PostCommandToHLD(IpAddress, Port, scrollDownCmd, "Success", out scrollDownResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent the enter key press on the actual meter.
        /// </summary>
        public void MeterEnterCommand()
        {
            Newtonsoft.Json.Linq.JObject enterResults = null;
            // This is the same key id that MeterNoEnterCommand sends as its second step.
            string enterCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 32);
            meterModel.PostCommandToHLD(IpAddress, Port, enterCmd, "Success", out enterResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent the tools key press on the actual meter.
        /// </summary>
        public void MeterToolsCommand()
        {
            Newtonsoft.Json.Linq.JObject toolsResults = null;
            string toolsCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 116);
            meterModel.PostCommandToHLD(IpAddress, Port, toolsCmd, "Success", out toolsResults);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to represent a reset key press on the actual meter.
        /// </summary>
        public void MeterResetButtonCommand()
        {
            Newtonsoft.Json.Linq.JObject commandResult = null;
            string backCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 57);
            meterModel.PostCommandToHLD(IpAddress, Port, backCmd, "Success", out commandResult);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to activate the first soft key on the actual meter.
        /// </summary>
        public void MeterLeftSoftkeyCommand()
        {
            Newtonsoft.Json.Linq.JObject commandResult = null;
            // The three soft-key methods send consecutive key ids, 49, 50 and 51, from left to
            // right.
            string backCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 49);
            meterModel.PostCommandToHLD(IpAddress, Port, backCmd, "Success", out commandResult);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to activate the second soft key on the actual meter.
        /// </summary>
        public void MeterMiddleSoftkeyCommand()
        {
            Newtonsoft.Json.Linq.JObject commandResult = null;
            string backCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 50);
            meterModel.PostCommandToHLD(IpAddress, Port, backCmd, "Success", out commandResult);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Runs a meter command to activate the third soft key on the actual meter.
        /// </summary>
        public void MeterRightSoftkeyCommand()
        {
            Newtonsoft.Json.Linq.JObject commandResult = null;
            string backCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 51);
            meterModel.PostCommandToHLD(IpAddress, Port, backCmd, "Success", out commandResult);

            Thread.Sleep(cmdDelay);
        }

        /// <summary>
        /// Sends the right-scroll key and then the enter key 100 ms later, returning false if
        /// either post fails. The enter key is sent only when the first post succeeded.
        /// </summary>
        public bool MeterNoEnterCommand()
        {
            // Left unassigned because both PostCommandToHLD calls assign it through their out
            // parameter before it is read.
            Newtonsoft.Json.Linq.JObject scrollRightResults;
            string scrollRightCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 107);
            bool success = meterModel.PostCommandToHLD(IpAddress, Port, scrollRightCmd, "Success", out scrollRightResults);
            if (success)
            {
                // A fixed 100 ms gap separates the two keys here, instead of the cmdDelay used by
                // the single-key methods.
                Thread.Sleep(100);
                string enterCmd = string.Format("/sdk?func=sendKeyCommand&id={0}", 32);
                success = meterModel.PostCommandToHLD(IpAddress, Port, enterCmd, "Success", out scrollRightResults);
            }
            if (success == false)
            {
                // The second post reuses the same out variable, so this always reads the response
                // of whichever post failed.
                GetErrorFromJson(scrollRightResults);
            }
            return success;
        }

        public InstrumentMode GetInstrumentMode()
        {
            // Returns MeterInstrumentMode as stored; nothing is queried from the meter.
            return MeterInstrumentMode;
        }
        #endregion

        /// <summary>
        /// Refresh the list of data files.
        /// </summary>
        public void RefreshDataFileList()
        {
            // The flags are set on the calling thread before the listing starts, so the UI shows
            // the refresh as pending and the data-manager buttons as disabled at once.
            // GetDataFileListing then runs on a thread-pool thread and this method returns without
            // waiting.
            RefreshFileListPending = true;
            EnableDataMgrButtons = false;

            try
            {
                SuspendStatus = true;
                Task.Factory.StartNew(
                            () =>
                            {
                                GetDataFileListing();
                            });
            }
            catch (Exception err)
            {
                // Only an exception thrown while starting the task reaches this catch; anything
                // thrown inside GetDataFileListing stays within the task.
                LogFile.WriteLog("Error: RefreshDataFileList - " + err.Message);
            }
        }
        public void GetMeterProperties()
        {
            try
            {
                // Properties are fetched when either cached object is missing or
                // flagRefreshSettings is nonzero; otherwise the cached values stand and nothing is
                // started.
                if (meterModel.jSystemProperties == null ||
                    meterModel.jMeasurementProperties == null ||
                    meterModel.flagRefreshSettings != 0)
                {
                    // ContinueWith with default options runs the measurement fetch after the
                    // system fetch completes, even if the system fetch faulted. The two fetches
                    // therefore never overlap.
                    Task.Factory
                        .StartNew(() =>
                        {
                            meterModel.GetSystemProperties(true);
                        })
                        .ContinueWith((x) =>
                        {
                            meterModel.GetMeasurementProperties(false);
                        });
                }
            }
            catch (Exception err)
            {
                // As in RefreshDataFileList, errors inside the background tasks do not reach this
                // catch.
                LogFile.WriteLog("Error: GetMeterProperties - " + err.Message);
            }
        }

        public void SelectAllFiles()
        {
            // DownloadFiles picks its files by IsSelected, so this selects every listed file for
            // the next download.
            for (int i = 0; i < MeasDataFileList.Count; i++)
            {
                MeasDataFileList[i].IsSelected = true;
            }
        }

        public void DeselectAllFiles()
        {
            for (int i = 0; i < MeasDataFileList.Count; i++)
            {
                MeasDataFileList[i].IsSelected = false;
            }
        }

        /// <summary>
        /// Download the selected files.
        /// </summary>
        public bool DownloadFiles(CancellationToken ct)
        {
            #region Initialize variables
            // Collects the full path of each file that finished with success while the download
            // was not cancelled; the finally block translates these files.
            List<string> filesDownloaded = new List<string>();
            bool selectionHasMixedModes = false;
            // The first selected file's mode replaces this value. The initial value is used only
            // when nothing is selected, where it still goes to SpecifySubFolder.
            var downloadState = meterModel.MeterType == MeterType.MTE_HVM ? InstrumentMode.HagScan : InstrumentMode.None;
            bool downloadStateSet = false;
            var success = true;
            bool downloadSuccess = false;
            string fullPathFile = string.Empty;
            // Holds the latest ZModem result across files, so a specific error code seen on one
            // file makes the outer loop skip every later file.
            LDError zModemResult = LDError.LDERR_NoError;
            MainWindow.summaryDialogShown = false;
            PathName = "";
            // Cleared at the start so that a cancel from an earlier call does not skip files in
            // this one.
            DownloadCancelled = false;
            int dlStatus = 0;
            ProgressAllFiles = 0;
            #endregion
            try
            {
                #region Open Current File
                // Selected files are marked as they are read. Each file's mode is compared with
                // the first selected file's mode, and a mismatch stops the loop.
                foreach (var f in MeasDataFileList.Where(t => t.IsSelected))
                {
                    // The file is marked before its mode is compared, so the file that breaks the
                    // loop is also marked. The finally block clears every mark whichever branch
                    // runs.
                    f.MarkedForDownload = true;
                    f.DownloadSucceeded = false;

                    //Don't allow hitdata and occpro files simultaneously
                    if (!downloadStateSet)
                    {
                        downloadState = f.Mode;
                        downloadStateSet = true;
                    }
                    else if (f.Mode != downloadState)
                    {
                        selectionHasMixedModes = true;
                        // Later selected files stay unmarked, but the download branch is skipped
                        // anyway once modes are mixed.
                        break;
                    }
                }

                // This is a deferred query, so each enumeration and each Count() call filters the
                // list again; the marks do not change during the download, so the count stays the
                // same.
                var markedForDownload = MeasDataFileList.Where(t => t.MarkedForDownload);
                #endregion

                #region Download checked files
                // With mixed modes no file is opened or written; the finally block still runs,
                // clears the marks and calls EndDownload.
                if (selectionHasMixedModes)
                {
                    MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_CANT_DL_FILES_DIFF_MODES, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    success = false;
                }
                else
                {
                    #region Initialize Variables
                    string meterUrl = string.Format("{0}://{1}:{2}",
                        Port == 443 ? "https" : "http", IpAddress, Port);

                    meterModel.HttpLdRootUri = meterUrl;
                    meterModel.DownloadPort = Port;

                    int numFilesToDownload = MeasDataFileList.Count(t => t.MarkedForDownload);
                    // Each size is cast to long before summing, so many large files cannot
                    // overflow an int total.
                    long totalBytesToDownload = MeasDataFileList.Where(t => t.MarkedForDownload)
                        .Sum(f => (long)f.FileSize);
                    // Declared outside the inner try so that its finally block can close a stream
                    // left open by an exception.
                    var downLoadFile = (FileStream)null;
                    #endregion
                    try
                    {
                        // A one-based count of completed files. It is used for the header slot
                        // offset and the last-file check, and it advances only while the download
                        // is not cancelled.
                        int fileCnt = 1;
                        // Bytes from earlier files, added to the current offset for overall
                        // progress. For example, with files of 1000 and 500 bytes, an offset of
                        // 200 in the second file gives 1200 of 1500, which is 80%.
                        int previousFilesDownloaded = 0;

                        ProgressAllFiles = 0;
                        long StartingTime = Stopwatch.GetTimestamp();
                        meterModel.IpAddress = this.IpAddress;

                        // The progress-bar setup is queued to the dispatcher and may run after the
                        // first transfer has begun.
                        InitializeProgressBars(numFilesToDownload);

                        // The subfolder is worked out once from the common mode and then used for
                        // every file in this download.
                        string subfolder = meterModel.SpecifySubFolder(MainWindowViewModel.SpecifyDownloadSubfolder, downloadState);

                        foreach (var file in markedForDownload)
                        {
                            // After that error code or a cancel, the remaining files are only
                            // marked as failed and no transfer is attempted.
                            if (0x80035022 == (uint)zModemResult || DownloadCancelled == true)
                            {
                                file.DownloadSucceeded = false;
                            }
                            else
                            {
                                #region Blank File Check
                                // Zero-size files are skipped entirely: no path is generated,
                                // fileCnt does not advance, and DownloadSucceeded stays false from
                                // the marking loop.
                                if (file.FileSize != 0)
                                {
                                    int offset = 0;

                                    // The catalog lookup supplies the meter name for the file
                                    // name; when no entry matches, an empty name is used.
                                    MeterUniqueId meterID = MeterCatalog.GetMeterByValue(ConvertStringToModel(meterModel.Model), SerialNumber, IpAddress, Port,
                                                                                         MeterUniqueId.ConnectionStates.Unknown, "");
                                    if (meterID != null)
                                    {
                                        MeterName = meterID.MeterName;
                                    }
                                    else
                                    {
                                        MeterName = string.Empty;
                                    }

                                    // PathName is kept after the loop; the finally block deletes
                                    // it when no file succeeded.
                                    PathName = meterModel.GenerateDownloadFileName(downloadState, MeterName, SerialNumber, file.FileName, subfolder, "", file.Extension);

                                    OutputFilePath = Path.GetDirectoryName(PathName);
                                    // CreateDirectory does nothing if the folder exists, and
                                    // File.Delete does not throw for a missing file, so a
                                    // same-named earlier download is simply replaced.
                                    Directory.CreateDirectory(OutputFilePath);
                                    //Delete All Files of the same name
                                    System.IO.File.Delete(PathName);
                                    //Create .meta file
                                    if (!Path.GetFileName(PathName).Contains("raw"))
                                    {
                                        // The .meta file has the same base name in the same
                                        // folder. It is skipped whenever the file name contains
                                        // "raw" anywhere, with a case-sensitive match.
                                        CreateMetaFile(Path.GetDirectoryName(PathName) + "\\" + Path.GetFileNameWithoutExtension(PathName) + ".meta");
                                    }
                                    #endregion

                                    #region Configure HVM File Header
                                    // Non-HVM files get a 20-byte header of five 4-byte values:
                                    // three TranslateManager constants, a count of 1, and the file
                                    // size at offset 16. HVM files get no header.
                                    if (!(meterModel.IsHVM()))
                                    {

                                        downLoadFile = System.IO.File.OpenWrite(PathName);

                                        downLoadFile.Write(BitConverter.GetBytes(TranslateManager.LdbinMagic1), 0, 4);

                                        downLoadFile.Write(BitConverter.GetBytes(TranslateManager.LdbinMagic2), 0, 4);
                                        downLoadFile.Write(BitConverter.GetBytes(TranslateManager.LdbinVersion), 0, 4);
                                        downLoadFile.Write(BitConverter.GetBytes(1), 0, 4);

                                        // The size has to fit the 4-byte int slot; a larger file
                                        // throws, and the inner catch reports the exception
                                        // message.
                                        if (file.FileSize > int.MaxValue)
                                            throw new ArgumentException(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_FILE_SIZE_GREATER_THAN_INT32_RANGE);

                                        var dataBytes = BitConverter.GetBytes((int)file.FileSize);

                                        downLoadFile.Write(dataBytes, 0, 4);
                                    }

                                    try
                                    {
                                        // The header stream is closed here and any exception from
                                        // Close is ignored; the data is written through a fresh
                                        // stream opened below.
                                        if (downLoadFile != null)
                                            downLoadFile.Close();
                                    }
                                    catch
                                    { }

                                    downLoadFile = null;

                                    #endregion
                                    fullPathFile = PathName;

                                    // Seeking to the end makes the data follow the header.
                                    // currentFileStart is therefore 20 for a non-HVM file and 0
                                    // for an HVM file, and the failure path truncates back to it.
                                    downLoadFile = System.IO.File.OpenWrite(PathName);
                                    downLoadFile.Seek(0, SeekOrigin.End);
                                    var currentFileStart = downLoadFile.Position;

                                    // Reset for each file, so an earlier file's failure does not
                                    // mark this one; after the loop, only the last file's value
                                    // decides whether FinalizeProgressBars runs.
                                    success = true;

                                    #region Display File Names and Get File Summary
                                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                                    {
                                        if (MainWindowViewModel.ShowFileSummaryAfterDownload)
                                        {
                                            if (meterModel.IsMTEOneMeter() == false && meterModel.Is831C() == false)
                                            {
                                            }
                                        }
                                    }));
                                    #endregion

                                    #region Different Download Rate for HVM
                                    bool streamDownload = true;
                                    // The ZModem path is used only for analog or serial links to
                                    // non-HVM meters; every other combination keeps streamDownload
                                    // true.
                                    if ((ConnectionType == ConnectionTypes.Analog) || (ConnectionType == ConnectionTypes.Serial))
                                    {
                                        if ((meterModel.IsHVM()) == false)
                                        {
                                            streamDownload = false;

                                            // The temp folder comes from the "Options" registry
                                            // value "tempFolder" and defaults to a "temp" folder
                                            // under App.DefAppPath.
                                            string tempFolder = RegistryAccess.Get<string>("Options", "tempFolder", App.DefAppPath + @"temp");
                                            if (!Directory.Exists(tempFolder))
                                                Directory.CreateDirectory(tempFolder);

                                            // The output stream is closed before the ZModem
                                            // transfer starts, so no handle is held on PathName
                                            // during it; the failure path reopens it if needed.
                                            if (downLoadFile != null)
                                            {
                                                downLoadFile.Close();
                                                downLoadFile = null;
                                            }

                                            zModemResult = meterModel.StartZModemDownload(tempFolder, PathName, file.Index, file.FileSize);

                                            if (SlmCore.Succeeded(zModemResult))
                                            {
                                                bool done = false;
                                                try
                                                {
                                                    // failedAttempts is reset after every successful
                                                    // poll, so it counts consecutive failures, and the
                                                    // loop ends on the sixth failed poll in a row.
                                                    int maxFails = 5;  // default Maximum Failed Attempts
                                                    int failedAttempts = 0;

                                                    do
                                                    {
                                                        // Cancellation is checked before each poll;
                                                        // CancelZModem is called and the loop is left at
                                                        // once.
                                                        if (ct.IsCancellationRequested)
                                                        {
                                                            meterModel.CancelZModem();
                                                            file.DownloadSucceeded = false;
                                                            DownloadCancelled = true;
                                                            success = false;
                                                            break;
                                                        }

                                                        // The poll sets done and updates offset to the bytes
                                                        // received so far in this file.
                                                        zModemResult = meterModel.GetZModemProgress(file.FileSize, out done, out offset);

                                                        // This result code marks the file as failed and ends
                                                        // the loop; because zModemResult keeps the code, the
                                                        // outer loop then skips every remaining file.
                                                        if (0x80035022 == (uint)zModemResult)
                                                        {
                                                            file.DownloadSucceeded = false;
                                                            success = false;
                                                            done = true; // Exit the loop
                                                        }

                                                        if (SlmCore.Succeeded(zModemResult))
                                                        {
                                                            failedAttempts = 0;

                                                            // For example, 3000 bytes from earlier files plus an
                                                            // offset of 1200 gives 4200 for the overall bar.
                                                            var totalBytesDownloaded = (uint)(previousFilesDownloaded + offset);
                                                            UpdateTotalFilesProgressBar(totalBytesDownloaded, totalBytesToDownload);
                                                            // Successful polls are spaced 3 s apart, while
                                                            // failed polls are repeated without a wait.
                                                            Thread.Sleep(3000);

                                                            // The status bar value is set on the UI thread,
                                                            // because this loop runs on the download thread.
                                                            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                                                new Action(() =>
                                                                {
                                                                    TransferCompleteStatusBar.Value = totalBytesDownloaded;

                                                                    var transmitString = D4cUtilities.TransferStateToString(meterModel.ZModemState);
                                                                }));
                                                        }
                                                        else
                                                        {
                                                            // The pre-increment makes the sixth consecutive
                                                            // failure exceed maxFails, which shows the failure
                                                            // message and ends the loop.
                                                            if (++failedAttempts > maxFails)
                                                            {
                                                                success = false;
                                                                MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_FAILED_TO_DOWNLOAD, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                                                done = true;
                                                            }
                                                        }
                                                    } while (!done);

                                                    // After a cancel or failure, a zero is written into
                                                    // a 4-byte slot for each marked file from this one
                                                    // onward, and the file is then cut back to
                                                    // currentFileStart. For example, fileCnt 1 with
                                                    // three marked files writes zeros at offsets 16, 20
                                                    // and 24, then SetLength trims a non-HVM file to 20
                                                    // bytes.
                                                    if (ct.IsCancellationRequested || !success)
                                                    {
                                                        if (downLoadFile == null)
                                                        {
                                                            // The stream was closed before the transfer, so it
                                                            // is reopened here without truncating and with read
                                                            // sharing.
                                                            downLoadFile = System.IO.File.Open(PathName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
                                                        }

                                                        int numberGoodValues = 0;
                                                        downLoadFile.Seek(16 + (fileCnt - 1) * 4, SeekOrigin.Begin);
                                                        for (int cnt = (fileCnt - 1); cnt < markedForDownload.Count(); cnt++)
                                                        {
                                                            downLoadFile.Write(BitConverter.GetBytes(numberGoodValues), 0, 4);
                                                        }
                                                        downLoadFile.Flush();
                                                        downLoadFile.SetLength(currentFileStart);
                                                        downLoadFile.Seek(0, SeekOrigin.End);

                                                        if (ct.IsCancellationRequested)
                                                        {
                                                            DownloadCancelled = true;
                                                        }
                                                    }
                                                }
                                                catch (Exception err)
                                                {
                                                    // Exceptions from the polling or header rewrite are
                                                    // only logged, and the file's state stays as the
                                                    // loop left it.
                                                    LogFile.WriteLog("Exception occurred during a ZModem file download. Error #8709.\n" + $"{err.Message} ");
                                                }
                                            }
                                            else
                                            {
                                                file.DownloadSucceeded = false;
                                                success = false;
                                                MsgBox.Show(string.Format(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_DOWNLOAD_FAILED_TO_INITIALIZE_ERR_CODE_, zModemResult),
                                                    "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                            }
                                        }
                                    }
                                    #endregion

                                    if (streamDownload)
                                    {
                                        // The callback's answer stops the transfer on Cancel. Wait
                                        // blocks this thread until the stream transfer finishes, and
                                        // if the transfer faulted it rethrows as an AggregateException.
                                        meterModel.StreamDownload(file.Index, file.FileSize, downLoadFile, (state, bytesDownloaded, error) =>
                                        {
                                            // offset keeps the latest byte count, so after Wait
                                            // returns it holds this file's total for
                                            // previousFilesDownloaded. A Fail state marks the file
                                            // as failed and a Cancelled state sets
                                            // DownloadCancelled.
                                            UpdateTotalFilesProgressBar((uint)(previousFilesDownloaded + bytesDownloaded), totalBytesToDownload);
                                            offset = bytesDownloaded;
                                            if (state == MeterModel.DownloadState.Fail)
                                                success = false;
                                            else if (state == MeterModel.DownloadState.Cancelled)
                                                DownloadCancelled = true;
                                            return !ct.IsCancellationRequested;
                                        }).Wait();

                                        // Only on the last marked file of an HVM100 download with
                                        // a status page, the ASCII text "Version:" and a 4-byte
                                        // float firmware version are appended after the data.
                                        if (IsHVM100 && (fileCnt == markedForDownload.Count()) && (meterModel.PageStatusObject != null))
                                        {
                                            byte[] buffer = System.Text.Encoding.ASCII.GetBytes("Version:");
                                            downLoadFile.Write(buffer, 0, buffer.Length);

                                            float ver = (float)((Newtonsoft.Json.Linq.JObject)meterModel.PageStatusObject["Status"])["fw_ver"];

                                            downLoadFile.Write(BitConverter.GetBytes(ver), 0, 4);
                                        }
                                    }

                                    // Each file is closed once written, so the next file's OpenWrite
                                    // and the processing after the download find it free.
                                    downLoadFile?.Close();
                                    downLoadFile = null;

                                    // Once the download is cancelled, the counters stay put and
                                    // the file keeps DownloadSucceeded false from the marking
                                    // loop, so it is neither counted nor processed.
                                    if (!DownloadCancelled)
                                    {
                                        #region Update Progress Bars
                                        file.DownloadSucceeded = success;
                                        previousFilesDownloaded += offset;
                                        fileCnt++;
                                        if (success)
                                            filesDownloaded.Add(fullPathFile);
                                        #endregion
                                    }
                                }
                            }
                        }

                        #region Finalize Progress Bars
                        if (success)
                        {
                            // The progress bars are finalized only when the last processed file
                            // succeeded.
                            FinalizeProgressBars();
                        }
                        #endregion
                    }
                    catch (Exception err)
                    {
                        // Cancellation is recognised only by the substring "canceled" in the
                        // exception message; any other exception is shown with its message.
                        if (err.Message.Contains("canceled"))
                        {
                            MsgBox.Show(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_FILE_DOWNLOAD_WAS_CANCELED, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        }
                        else
                        {
                            MsgBox.Show(String.Format("Error 2908: {0}", err.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        }
                    }
                    finally
                    {
                        // Closes a stream that an exception left open in the middle of a file.
                        if (downLoadFile != null)
                        {
                            downLoadFile.Close();
                            downLoadFile = null;
                        }
                    }
                }
                #endregion
            }
            catch (Exception err)
            {
                // Catches errors raised outside the inner try, such as those from the marking loop
                // or from starting the transfer setup.
                MsgBox.Show(String.Format("Error 2924: {0}", err.Message), "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            }
            finally
            {
                // Counts the marked files that succeeded and clears every mark, so the next call
                // starts from IsSelected alone.
                var multDataFilesDownloaded = false;
                var allDisplayableFiles = true;
                string fileNamesDownloaded = "";
                foreach (var f in MeasDataFileList.Where(t => t.MarkedForDownload))
                {
                    if (f.DownloadSucceeded)
                    {
                        // The second success found sets multDataFilesDownloaded, which picks the
                        // plural message.
                        if (downloadSuccess)
                        {
                            multDataFilesDownloaded = true;
                        }

                        downloadSuccess = true;
                        fileNamesDownloaded += f.FileName + Environment.NewLine;
                    }

                    f.MarkedForDownload = false;
                }

                // EndDownload is called on every path, including a refused mixed-mode selection
                // and an exception.
                meterModel.EndDownload(dlStatus);


                if (downloadSuccess)
                {
                    // When some files arrived before a cancel, the user decides whether to display
                    // them; answering No clears both flags, so nothing is processed and no folder
                    // message is shown.
                    if (DownloadCancelled)
                    {
                        string msg = "";
                        if (multDataFilesDownloaded)
                            msg = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_MULTIPLE_RECORDS_DOWNLOADED;
                        else
                            msg = BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_SINGLE_RECORD_DOWNLOADED;

                        msg = msg + Environment.NewLine + Environment.NewLine + fileNamesDownloaded;

                        if (MsgBox.Show(msg, BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_DISPLAY_RECORDS, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.No)
                        {
                            downloadSuccess = false;
                            allDisplayableFiles = false;
                        }
                    }
                }
                else
                {
                    // With no successful file, the last generated path is deleted. If Delete
                    // throws, allDisplayableFiles stays true, but filesDownloaded is then empty
                    // and downloadSuccess is false, so nothing further happens.
                    try
                    {
                        System.IO.File.Delete(PathName);
                        allDisplayableFiles = false;
                    }
                    catch
                    {
                    }
                }

                if (allDisplayableFiles)
                {
                    if (filesDownloaded.Count > 0)
                    {
                        // The raw folder shown to the user comes from the first downloaded file's
                        // folder, with every case-sensitive "LDbin" replaced by "raw".
                        string fileDownloadPath = Path.GetDirectoryName(filesDownloaded[0]);

                        // Need proper directory for HVM X raw files
                        string saveRawFilesPath;
                        char s = Path.DirectorySeparatorChar;
                        saveRawFilesPath = fileDownloadPath + s;

                        // Need proper directory for HVM X raw files
                        saveRawFilesPath = saveRawFilesPath.Replace(@"LDbin", @"raw");
                        string rawFilesNotProcessed = string.Empty;
                        foreach (var fileName in filesDownloaded)
                        {
                            // The extension check is exact and case-sensitive; every other file is
                            // translated with the export and open options, and ".raw" files are
                            // only listed.
                            if (Path.GetExtension(fileName) != ".raw")
                            {
                                OnTranslateAndProcessFile(fileName, MainWindowViewModel.ExportFilesToXlsx, MainWindowViewModel.OpenFilesAfterDownload, true);
                            }
                            else
                            {
                                // Each raw file name is indented three spaces and ends with CRLF,
                                // giving one line per file in the message.
                                rawFilesNotProcessed = rawFilesNotProcessed + "   " + Path.GetFileName(fileName) + "\r\n";
                            }
                        }

                        if (!string.IsNullOrEmpty(rawFilesNotProcessed))
                        {
                            // Need proper directory for HVM X raw files
                            saveRawFilesPath = saveRawFilesPath.Replace("\\hvm\\", "\\raw\\");
                            string DisplayMsg = string.Format("{0}\r\n\r\n{1}\r\n\r\n{2}",
                                BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_RAW_FILES_SAVED_NOT_PROCESSED,
                                saveRawFilesPath,
                                rawFilesNotProcessed);

                            // The raw-file notice goes through CheckFileDownloadSuccess instead of
                            // a direct message box.
                            CheckFileDownloadSuccess(DisplayMsg);
                        }
                    }

                    // The folder message appears only when neither export nor opening follows the
                    // download, because those steps already handle the files.
                    if (!MainWindowViewModel.ExportFilesToXlsx && !MainWindowViewModel.OpenFilesAfterDownload)
                    {
                        if (downloadSuccess)
                        {
                            // The folder shown is that of fullPathFile, the last file written.
                            MsgBox.Show(string.Format(BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_FILES_DOWNLOADED_TO_FOLDER, Path.GetDirectoryName(fullPathFile)),
                                BrireTo.SelmeVex.LDCommon.Properties.Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        }
                    }
                }
            }

            // True when at least one marked file succeeded and the user did not decline to display
            // them after a cancel.
            return downloadSuccess;
        }

        #region Helper Methods
        /// <summary>
        /// Calculate the bit rate.
        /// </summary>
        private string CalculateBitRateAndTimeRemaining(long startingTime, long bytesDownloaded, long totalBytesToDownload)
        {
            string ratePerSecond = "";
            // Elapsed seconds are found by dividing the timestamp difference by
            // Stopwatch.Frequency, the number of ticks per second.
            double timeForDownloadInSecs = (Stopwatch.GetTimestamp() - startingTime) * (1.0 / Stopwatch.Frequency);

            //Calculate the total average percentage
            double averagePercent = ((double)bytesDownloaded / (double)totalBytesToDownload) * 100.0;
            // Clamped so a byte count above the total still reads as 100%.
            averagePercent = (averagePercent > 100.0) ? 100.0 : averagePercent;

            // For example, 2,000,000 bytes in 10 s gives 200000 B/s; with 5,000,000 bytes in
            // total, 3,000,000 remain, which takes 15 s and reads "40% complete, Time Remaining:
            // 00:00:15 [200 kBps]".
            int byteRate = (int)((double)bytesDownloaded / timeForDownloadInSecs);
            // Before any byte arrives the rate is 0, so the method returns and writes an empty
            // string.
            if (byteRate > 0)
            {
                TimeSpan durationToGo = TimeSpan.FromSeconds((double)(totalBytesToDownload - bytesDownloaded) / (double)byteRate);
                // The colons are escaped because TimeSpan custom formats treat them as literals
                // only when escaped; hh shows the hours part only, so whole days are dropped.
                string timeStrFormat = "hh\\:mm\\:ss";
                string timeRemainingAsString = durationToGo.ToString(timeStrFormat);

                // kBps uses integer division by 1000, so rates under 1000 B/s show as 0.
                ratePerSecond = string.Format("Overall: {0:F0}% complete, Time Remaining: {1}  [{2} kBps]", averagePercent, timeRemainingAsString, byteRate / 1000);
            }

            ConsoleHelper.WriteLine(ratePerSecond);
            return ratePerSecond;
        }
        #endregion

        /// <summary>
        /// Initialized progress bars
        /// </summary>
        /// <param name="numFilesToDownload"></param>
        public void InitializeProgressBars(int numFilesToDownload)
        {
            //Initialize progress bar totals
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    // The three updates are queued at the same priority and run in order on the UI
                    // thread after this method returns.
                    ProgressAllFiles = 0;
                })
            );

            //Initialize progress bar totals
            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    AllFilesProgressBarLabel = string.Format(G4.Core.Lang.Get("GIDS_DL_PROGRESS_ALL_FILES"), numFilesToDownload);
                })
            );

            Application.Current.Dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    // The label is formatted with an empty file name, file 1, and the total count.
                    SingleFileProgressBarLabel = string.Format(G4.Core.Lang.Get("GIDS_DOWNLOADING_FILE_X_OF_Y"), "", 1, numFilesToDownload);
                })
            );
        }

        /// <summary>
        /// Updates the total files progress bar.
        /// </summary>
        /// <param name="downloadedSoFar"></param>
        /// <param name="totalToDownload"></param>
        public void UpdateTotalFilesProgressBar(uint downloadedSoFar, long totalToDownload)
        {
            Application.Current.Dispatcher.BeginInvoke(
            DispatcherPriority.Normal,
            new Action(() =>
            {
                // This is called only from the transfers of nonzero-size files, so totalToDownload
                // is positive there. For example, 4200 of 6000 bytes gives 70.
                ProgressAllFiles = ((double)downloadedSoFar / (double)totalToDownload) * 100;
            }));
        }
    }
}
