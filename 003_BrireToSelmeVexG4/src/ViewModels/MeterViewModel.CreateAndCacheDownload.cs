/*
 * Connects this view model to its meter and saves marked measurement files into one cache file.
 * CreateMeterViewModelAsync starts a background creation through BaseViewModelWrapper and does all
 * its work in the completion handler. The handler reads the results left in processSuccess and
 * processJObject and checks the reported status for unsupported firmware, recovery mode or an open
 * meter interface. It then opens a secure session when a password is set, locks the front panel
 * and starts loading settings, and reports the outcome only through its callback.
 * DownloadSelectedMeasFilesAsync runs on the calling thread, streams each marked file from
 * meterModel into PathName and posts progress text to the UI dispatcher. When a transfer is
 * cancelled or times out, it patches the file's index header.
 */
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDWebSockets;
using Newtonsoft.Json.Linq;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Application = System.Windows.Application;
using Catalog = BrireTo.SelmeVex.G4.Core.MeterCatalog;
using LDResources = BrireTo.SelmeVex.LDCommon.Properties.Resources;

using static BrireTo.SelmeVex.G4.Models.MeterModel;
using ConnectionTypes = BrireTo.SelmeVex.G4.Core.ConnectionTypes;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        /// <summary>
        /// Outcome of a calibration write, which keeps "nothing written" apart from a failed write.
        /// </summary>
        private enum WrtCalResult
        {
            NotWritten,
            WriteSuccess,
            WriteFailed,
        }

        #region CreateMeterViewModelAsync

        /// <summary>
        /// Returns as soon as the background creation starts; everything below runs later in
        /// OnCreateCompleted. Each path through the handler that returns normally calls callback
        /// once. It passes true when the view model is usable or the user agreed to upgrade, and
        /// false when the connection is refused, cancelled or abandoned. creationFlags is captured
        /// and may be switched to Upgrading inside the handler, which then skips the status prompts
        /// and the settings load.
        /// </summary>
        internal void CreateMeterViewModelAsync(
            ConnectionTypes connType,
            CreationTimeFlags creationFlags,
            int catalogId,
            Action<bool> callback)
        {
            // These locals are captured by the completion handler. jsonObject and success are
            // filled from processJObject and processSuccess only when the worker reported success.
            JObject jsonObject = null;
            bool success = false;
            string errorMsg = String.Empty;

            // BackgroundWorker wrapper for creation time instance (connect)
            BaseViewModelWrapper<MeterViewModel> wrapper = new BaseViewModelWrapper<MeterViewModel>(this);

            // Runs once creation finishes. A cancelled worker, or a view model that is already
            // closing, gets callback(false) in the else branch without any further meter traffic.
            wrapper.OnCreateCompleted += (sender, e) =>
            {
                if (!e.Cancelled && !IsClosing)
                {
                    if (processSuccess == true)
                    {
                        jsonObject = processJObject;
                        success = processSuccess;
                    }

                    // Failure path: either the worker failed, or it succeeded without a JSON
                    // reply. Every branch inside ends with return, so code after this block can
                    // rely on success being true and jsonObject being non-null.
                    if (success == false || jsonObject == null)
                    {
                        try
                        {
                            // The reply may carry a Result text explaining the failure. The empty
                            // catch stops a Result that cannot be cast to string from ending the
                            // handler, and errorMsg then stays empty.
                            if (processJObject?["Result"] != null)
                                errorMsg = (string)processJObject["Result"];
                        }
                        catch { }

                        // On a TCP/IP NTi connection the INT version is checked before the generic
                        // error is shown, so old INT firmware gets its own upgrade prompt.
                        if (connType == ConnectionTypes.TCPIP && meterModel.MeterType == MeterType.NTi)
                        {
                            // This starting value is never read, because getINTVersion must assign
                            // its out argument before returning.
                            string intVer = "2.301";
                            LDError result = getINTVersion(out intVer);

                            // This is a string comparison, not a numeric one: "2.29" compares
                            // equal and "2.28" compares lower, so both count as too old. "2.3"
                            // compares higher because '3' follows '2' at the third character. A
                            // version read that returns an error code never triggers the prompt.
                            if (result == LDError.LDERR_NoError && intVer.CompareTo("2.29") <= 0)
                            {
                                // IsClosing is set before the question is asked, so this view
                                // model closes whichever answer is given. A Yes still reports
                                // true, with UpgradeRequired set.
                                UpgradeRequired = true;
                                creationFlags = CreationTimeFlags.Upgrading;
                                IsClosing = true;

                                if (MsgBox.Show(
                                        LDResources.GIDS_INTET_FW_NOT_SUPPORTED,
                                        LDResources.GIDS_UPGRADE_REQUIRED,
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    callback(true);
                                }
                                else
                                {
                                    App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
                                    callback(false);
                                }
                                return;
                            }
                        }

                        // Generic failure: the cancel-connection dialog is closed, and errorMsg is
                        // shown after a blank line below the verify-connection text; it is empty
                        // when the reply had no Result.
                        App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
                        MsgBox.Show(
                            LDResources.GIDS_VERIFY_CONNECTION_INFO + Environment.NewLine +
                            Environment.NewLine + errorMsg,
                            LDResources.GIDS_ERROR_CONNECTING);
                        IsClosing = true;
                        callback(false);
                        return;
                    }

                    // A missing Status key makes jsonStatus null. The status checks and the model
                    // and header setup below are then skipped, but the session and final error
                    // steps still run.
                    JObject jsonStatus = (JObject)jsonObject["Status"];

                    // success is always true here after the failure block, so the else branch is
                    // reached only if IsClosing has become true by this point.
                    if (success == true && !IsClosing)
                    {
                        if (jsonStatus != null)
                        {
                            string fw_ver = (string)jsonStatus["fw_ver"];
                            float majorMinorVersion = GetMeterMajorMinorVersion(fw_ver);
                            string model = jsonStatus["sModel"].ToString();
                            hldVersion = jsonStatus["sHldVersion"].ToString();

                            // The nullable cast yields null when INT_ET is absent, so IsINT_ET
                            // becomes unknown rather than false.
                            IsINT_ET = (bool?)jsonStatus["INT_ET"];

                            InformUserOfUpgradeStatus(jsonStatus, true, true);

                            string upgradeText = LDResources.GIDS_UPGRADE_REQUIRED;
                            string upgradeMessage = String.Empty;
                            // Firmware below the 2.2999 threshold on an 831 or LxT model is
                            // refused. Comparing against 2.2999 rather than 2.3 lets a parsed 2.3
                            // pass even if its float value lands just under 2.3, while 2.29 is
                            // still flagged.
                            if (majorMinorVersion < 2.2999f)
                            {
                                if (model.StartsWith("831") || model.StartsWith("LxT"))
                                {
                                    upgradeMessage = LDResources.GIDS_FIRMWARE_NOT_SUPPORTED;
                                }
                            }

                            // The lower-case comparison accepts any casing of 831C here, while the
                            // recovery-mode test below matches "831C" exactly. A version of
                            // exactly 3.1 does not qualify.
                            if (majorMinorVersion > 3.1 && model.ToLower() == "831c")
                            {
                                HasEventTriggerConfigs = true;
                            }

                            if (model == "831C" && creationFlags != CreationTimeFlags.Upgrading)
                            {
                                // A notifID equal to 255 replaces any firmware message with the
                                // recovery-mode message. A missing notifID skips the int cast.
                                if (jsonStatus["notifID"] != null &&
                                     (int)jsonStatus["notifID"] == 255)
                                {
                                    upgradeMessage = LDResources.GIDS_meterInRecoveryMode;
                                }
                            }

                            // Either message stops creation here unless Upgrading is among the
                            // flags. Yes reports true with UpgradeRequired set, and No closes and
                            // reports false. Both end the handler, so nothing below runs.
                            if (upgradeMessage != String.Empty &&
                                (creationFlags & CreationTimeFlags.Upgrading) != CreationTimeFlags.Upgrading)
                            {
                                if (MsgBox.Show(
                                        upgradeMessage,
                                         upgradeText,
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question) == MessageBoxResult.Yes)
                                {
                                    UpgradeRequired = true;
                                    creationFlags = CreationTimeFlags.Upgrading;
                                    callback(true);
                                }
                                else
                                {
                                    IsClosing = true;
                                    callback(false);
                                }

                                return;
                            }

                            // Among HVM models, only the HVM100 at version 1.33 or lower gets an
                            // upgrade offer. Declining it continues with the normal connection.
                            if (model.StartsWith("HVM"))
                            {
                                uint errorFlags = (uint)jsonStatus["nErrorFlags"];

                                if (model == "HVM100" && majorMinorVersion <= 1.33f)
                                {
                                    if (MsgBox.Show(
                                            LDResources.GIDS_UPGRADE_RECOMMENDED,
                                            LDResources.GIDS_UPGRADE_RECOMM_TITLE,
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        // Accepting closes this connection, reporting false before
                                        // CloseDown, and only then starts the external HVM
                                        // programmer.
                                        IsClosing = true;
                                        callback(false);
                                        CloseDown(true);

                                        CommandLineApp.LaunchHvmProgrammer();
                                        return;
                                    }
                                }
                            }

                            if ((creationFlags & CreationTimeFlags.Upgrading) != CreationTimeFlags.Upgrading)
                            {
                                // Bit 0 of uiStatusFlags marks the meter's own interface as open.
                                // Answering No aborts; Yes continues and records InterfaceOpen on
                                // the model.
                                if (((int)jsonStatus["uiStatusFlags"] & 1) > 0)
                                {
                                    if (MsgBox.Show(
                                            string.Format(LDResources.GIDS_LXTUIOPEN, model),
                                            LDResources.GIDS_WARNING,
                                            MessageBoxButton.YesNo,
                                            MessageBoxImage.Question) == MessageBoxResult.No)
                                    {
                                        IsClosing = true;
                                        callback(false);
                                        return;
                                    }

                                    meterModel.InterfaceOpen = true;
                                }
                            }
                        }

                        if (success && jsonStatus != null)
                        {
                            // A missing nMode falls back to 0 before the cast to InstrumentMode.
                            // The model, serial number and preamp are copied onto meterModel and
                            // mirrored in the view model's own properties.
                            MeterInstrumentMode = (InstrumentMode)(int)(jsonStatus["nMode"] ?? 0);
                            IsAudCalMode = MeterInstrumentMode == InstrumentMode.AudCal ? true : false;
                            meterModel.Model = (string)jsonStatus["sModel"];
                            ModelNumber = meterModel.Model;
                            meterModel.MeterType = SlmConvert.GetMeterTypeFromModel(meterModel.Model);
                            meterModel.SerialNumber = string.Format("{0:0000000}", (string)jsonStatus["sSerialNumber"]);
                            SerialNumber = meterModel.SerialNumber;

                            meterModel.Preamp = (string)jsonStatus["sPreamp"];


                            string meter_name = String.Empty;
                            // Only a positive catalogId looks up a stored name. A name equal to
                            // the enter-a-name prompt text counts as unnamed, so the header falls
                            // back to model and serial, for example "831C 12345".
                            if (catalogId > 0)
                            {
                                meter_name = Catalog.GetProperty<string>(catalogId, "MeterName");
                            }

                            if (!String.IsNullOrEmpty(meter_name) && meter_name != LDResources.GIDS_ENTER_NAME_FOR_METER)
                            {
                                Header = meter_name;
                            }
                            else
                            {
                                Header = meterModel.Model + " " + meterModel.SerialNumber;
                            }
                        }

                    }
                    else
                    {
                        // CloseAndReturn decides from errorMsg whether to give up. When it does
                        // and an HLD process exists, that process is shut down and its port is
                        // marked available again before false is reported.
                        if (CloseAndReturn(errorMsg))
                        {
                            if (mHLDProcess != null)
                            {
                                CloseDown();
                                App.MarkPortAsAvailable(Port);
                            }
                            callback(false);
                            return;
                        }
                    }

                    // reenable editing
                    CalSettings.EnableEditCalSettingsButton = true;

                    // With a password set over TCP/IP, a secure session is started. The password
                    // is URL-encoded so characters such as & or = cannot break the query string.
                    // Up to three attempts are made: this one and two retries below.
                    if (connType == ConnectionTypes.TCPIP && !String.IsNullOrWhiteSpace(Password))
                    {
                        JObject sessionObject = null;
                        try
                        {
                            success = meterModel.PostCommandToHLD(
                                IpAddress,
                                Port,
                                "/sdk?func=startSecureSession&Startup&password=" + 
                                    System.Web.HttpUtility.UrlEncode(Password),
                                "Success",
                                out sessionObject);
                        }
                        catch (Exception ex)
                        {
                            // The exception text goes into errorMsg. The final error check treats
                            // any non-empty errorMsg as a failure, even if success was never
                            // cleared.
                            errorMsg = ex.Message;
                        }

                        if (success == false)
                        {
                            // in case HLD or meter is still shutting down, try again
                            for (int ii = 0; ii < 2; ii++)
                            {
                                try
                                {
                                    // Each retry first waits 300 ms through
                                    // MessagePump.SleepWithPump and then posts again. After a
                                    // failed retry, CloseAndReturn may abandon the connection.
                                    MessagePump.SleepWithPump(300);
                                    success = meterModel.PostCommandToHLD(
                                        IpAddress,
                                        Port,
                                        "/sdk?func=startSecureSession&Startup&password=" + 
                                            System.Web.HttpUtility.UrlEncode(Password),
                                        "Success",
                                        out sessionObject);

                                    if (success == true)
                                    {
                                        break;
                                    }

                                    if (CloseAndReturn(errorMsg))
                                    {
                                        callback(false);
                                        return;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    errorMsg = ex.Message;
                                }
                            }

                            if (success == false)
                            {
                                // The meter's Result text selects the message: a missing or
                                // incorrect password each gets its own text, and anything else
                                // gets the generic secure-session failure. The two leading
                                // newlines set it apart in the box shown by the final check.
                                var result = (string)sessionObject["Result"] ?? String.Empty;
                                switch (result)
                                {
                                    case "Missing Password":
                                        result = LDResources.GIDS_passwordRequired;
                                        break;

                                    case "Incorrect Password":
                                        result = LDResources.GIDS_INCORRECT_PASSWORD_ERR;
                                        break;

                                    default:
                                        result = LDResources.GIDS_failedSecureSession;
                                        break;
                                }
                                errorMsg = Environment.NewLine + Environment.NewLine + result;
                            }
                        }

                        // GetSecureSession is called whether or not the session was started; a
                        // failure is acted on only in the final error check.
                        GetSecureSession();
                    }
                    else if (jsonStatus != null && connType == ConnectionTypes.TCPIP
                        && String.IsNullOrWhiteSpace(Password))
                    {
                        // Without a password, a meter that reports passReq true fails the final
                        // check with the password-required message. A missing flag counts as
                        // false.
                        bool passwordRequired = (bool?)jsonStatus["passReq"] ?? false;
                        if (passwordRequired)
                        {
                            errorMsg = Environment.NewLine + Environment.NewLine + LDResources.GIDS_passwordRequired;
                        }
                    }

                    // Only 831C meters get a web socket, with a logger at Critical level. The
                    // empty catch lets the connection go on without the socket if setup throws.
                    if (meterModel.Is831C())
                    {
                        try
                        {
                            Log = new Logger(LogLevel.Critical);

                            ConnectWebSocket(Log);
                        }
                        catch { }

                    }

                    // Final gate: a false success or any non-empty errorMsg aborts. A Message in
                    // the meter's reply is shown in preference to errorMsg.
                    if (!success || errorMsg != "")
                    {
                        App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");

                        if ((jsonObject != null) && (jsonObject["Message"] != null))
                        {
                            MsgBox.Show(
                                jsonObject["Message"].ToString(),
                                LDResources.GIDS_ERROR_CONNECTING);
                        }
                        else
                        {
                            MsgBox.Show(
                                errorMsg,
                                LDResources.GIDS_INFO,
                                MessageBoxButton.OK,
                                MessageBoxImage.Exclamation);
                        }

                        IsClosing = true;
                        callback(false);
                        return;
                    }

                    // lock the front panel
                    JObject json = null;
                    // The lock request's result is not checked; setup continues either way.
                    meterModel.GetJSON(
                        "/sdk?func=lockui&lock=true",
                        "Success",
                        out json);

                    // New file and status lists and cleared progress fields replace anything held
                    // from an earlier connection.
                    MeasDataFileList = new ObservableCollection<DataFileInfo>();

                    MeterStatusList = new ObservableCollection<SlmStatusItem>();

                    // empty entry placeholder
                    fileListingEntry = new DataFileInfo(index: 0,
                                                        icon: null,
                                                        fileName: "",
                                                        filesize: 0,
                                                        datetime: 0,
                                                        mode: InstrumentMode.Stopped,
                                                        ext: "s",
                                                        location: PathType.Internal);

                    SerialNumber = meterModel.SerialNumber;
                    ProgressAllFiles = 0;
                    AllFilesProgressBarLabel = "";
                    OutputFilePath = "";

                    // During an upgrade, the calibration history, the data manager and the
                    // settings load are all skipped, and callback(true) follows at once.
                    if (creationFlags != CreationTimeFlags.Upgrading)
                    {
                        // Initializing Cal History Values
                        LDError refreshCalError;

                        // HVM meters skip the calibration history. For other meters, a failed
                        // history read undoes the connection: CloseAndReturn with an empty
                        // message, HLD shutdown and port release, then false.
                        if (meterModel.IsHVM() == false)
                        {
                            refreshCalError = UpdateCalHistoryLog(meterModel);
                            if (refreshCalError != LDError.LDERR_NoError)
                            {
                                App.Messenger.NotifyColleagues("Close the Cancel Connection Dialog", "");
                                MsgBox.Show(
                                    "Connected successfully but subsequent communications have failed. Closing connection.",
                                    LDResources.GIDS_ERROR_CONNECTING);

                                CloseAndReturn("");
                                if (mHLDProcess != null)
                                {
                                    CloseDown();
                                    App.MarkPortAsAvailable(Port);
                                }
                                IsClosing = true;
                                callback(false);
                                return;
                            }
                        }
                        EnableDataMgrButtons = true;
                        MeterManagerState = TileViewItemState.Maximized;        // go big

                        // A Status object in the reply starts GetMeasurementSettings; without one,
                        // SetMeasurementSettings runs instead. Either runs as an unawaited
                        // background task, so callback(true) below can fire before it finishes.
                        if (jsonObject != null && jsonObject["Status"] != null)
                        {
                            Task.Factory.StartNew(GetMeasurementSettings);
                        }
                        else
                        {
                            Task.Factory.StartNew(SetMeasurementSettings);
                        }

                        LoadStatusList(MeterStatusList, StatusType.Slow);
                    }
                    callback(true);

                }
                else
                {
                    callback(false);
                }
            };
            // The worker compares the model expected with the one that answers.
            wrapper.OnCreateAsync(ModelNumber);
        }

        #endregion

        #region DownloadSelectedMeasFilesAsync

        /// <summary>
        /// Writes the marked files into PathName, overwriting it. Layout: a 4-byte file
        /// count, an 8-byte total size, one 4-byte index slot per file, then the file data in
        /// selection order. Returns false on timeout, cancellation or an I/O error.
        /// </summary>
        public bool DownloadSelectedMeasFilesAsync(CancellationToken ct)
        {
            // success starts true. A timeout, a ct cancellation or an exception clears it; a user
            // cancel that only sets DownloadCancelled leaves it true.
            bool success = true;

            try
            {
                // This query is deferred. Count, Sum and foreach each re-run the filter over
                // MeasDataFileList, so the marks must not change during the download.
                var markedForDownload = MeasDataFileList.Where(dataset => dataset.MarkedForDownload);

                // FileMode.Create truncates any existing file. The using block closes the stream
                // on every exit, including the exception path, and whatever was written stays on
                // disk.
                using (Stream downLoadFile = new FileStream(
                            PathName,
                            FileMode.Create,
                            FileAccess.ReadWrite))
                {
                    // For example, two marked files of 1000 and 500 bytes give a count of 2 and a
                    // total of 1500.
                    int numFilesToDownload = markedForDownload.Count();
                    long totalBytesToDownload = markedForDownload.Sum(g => g.FileSize);

                    // write the file index to cache at beginning of file.
                    byte[] fileCountData = BitConverter.GetBytes(numFilesToDownload);

                    // The count occupies bytes 0 to 3 and the total bytes 4 to 11, so index slots
                    // begin at byte 12. BitConverter writes in the machine's byte order.
                    downLoadFile.Write(fileCountData, 0, 4);
                    downLoadFile.Write(BitConverter.GetBytes(totalBytesToDownload), 0, 8);

                    // Each slot first holds the file's zero-based position; only a cancel or
                    // timeout rewrites slots, with zero. With two files, bytes 12 to 15 hold 0,
                    // bytes 16 to 19 hold 1, and data begins at byte 20.
                    for (uint ix = 0; ix < numFilesToDownload; ix++)
                    {
                        downLoadFile.Write(BitConverter.GetBytes(ix), 0, 4);
                    }

                    int fileCnt = 0;
                    // Stopwatch ticks mark the start time used for the rate and time-remaining
                    // label.
                    long startingTime = System.Diagnostics.Stopwatch.GetTimestamp();
                    int previousFilesDownloaded = 0;

                    foreach (var file in markedForDownload)
                    {
                        // fileCnt is one-based and also locates the current file's index slot
                        // inside the callback.
                        fileCnt++;

                        // updates label on single progress bar to CurrentFile.ix/Count
                        Application.Current.Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Normal,
                            new Action(() =>
                            {
                                SingleFileProgressBarLabel =
                                    String.Format(
                                        LDResources.GIDS_DOWNLOADING_FILE_X_OF_Y,
                                        file.FileName,
                                        fileCnt,
                                        numFilesToDownload);
                            }));

                        // An empty file is not fetched. Four zero bytes are appended in place of
                        // its data and the loop moves on, adding nothing to
                        // previousFilesDownloaded.
                        if (file.FileSize == 0)
                        {
                            downLoadFile.Write(BitConverter.GetBytes(0U), 0, 4);
                            continue;
                        }

                        // This marks where the file's data begins. A cancel or timeout truncates
                        // the stream back to here, so no partial file stays in the cache.
                        long currentFileStart = downLoadFile.Position;

                        int offset = 0;

                        // GetDownloadFile writes into downLoadFile and calls this callback with
                        // the bytes received so far in the current file. The callback's bool
                        // result decides whether the transfer goes on.
                        bool readSuccess = meterModel.GetDownloadFile(
                            file,
                            downLoadFile,
                            (state, bytesDownloaded, error) =>
                            {
                                // Progress is cumulative across files. With files of 1000 and 500
                                // bytes, 200 bytes into the second reports 1200 of 1500.
                                UpdateTotalFilesProgressBar((uint)(previousFilesDownloaded + bytesDownloaded), totalBytesToDownload);

                                offset = bytesDownloaded;

                                Application.Current.Dispatcher.BeginInvoke(
                                    System.Windows.Threading.DispatcherPriority.Normal,
                                    new Action(() =>
                                    {
                                        AllFilesProgressBarLabel = CalculateBitRateAndTimeRemaining(
                                            startingTime,
                                            previousFilesDownloaded + bytesDownloaded,
                                            totalBytesToDownload);
                                    }));

                                if (state == DownloadState.DownloadCancelled || state == DownloadState.DownloadTimedOut)
                                {
                                    // update cache to what we have downloaded so far
                                    uint downloadedInFile = 0U;
                                    // This skips the 12 header bytes and the slots of earlier
                                    // files. For the third file, the slot starts at 12 + 2 * 4 =
                                    // 20.
                                    downLoadFile.Seek(12 + (fileCnt - 1) * 4, SeekOrigin.Begin);

                                    // A user cancel zeroes this slot and every later one. With
                                    // five files and a cancel during the third, the slots at 20,
                                    // 24 and 28 are zeroed. A timeout zeroes only the current
                                    // slot.
                                    if (DownloadCancelled == true)
                                    {
                                        // we have to stuff in the indices for the files we won't be downloading
                                        for (int iix = fileCnt - 1; iix < markedForDownload.Count(); iix++)
                                        {
                                            downLoadFile.Write(BitConverter.GetBytes(downloadedInFile), 0, 4);
                                        }
                                    }
                                    else
                                    {
                                        // write 0 in index for current (timed out) file
                                        downLoadFile.Write(BitConverter.GetBytes(downloadedInFile), 0, 4);
                                    }
                                    downLoadFile.Flush();

                                    // update file and stream length to only what we've got so far
                                    downLoadFile.SetLength(currentFileStart);
                                    // After truncating to currentFileStart, the position moves to
                                    // the new end, so later files append right after the last
                                    // complete one.
                                    downLoadFile.Seek(0, SeekOrigin.End);
                                    // The file is flagged as not downloaded after either a cancel
                                    // or a timeout.
                                    file.DownloadSucceeded = false;

                                    // Only a timeout clears success and asks the user. With files
                                    // still left, the user can choose to stop, which sets
                                    // DownloadCancelled; a timeout on the last file is simply
                                    // reported.
                                    if (DownloadCancelled == false)
                                    {
                                        success = false;

                                        if (fileCnt < numFilesToDownload)
                                        {
                                            if (MsgBox.Show(
                                                    String.Concat(
                                                        LDResources.GIDS_DOWNLOAD_TIMEOUT,
                                                        Environment.NewLine + Environment.NewLine,
                                                        LDResources.GIDS_CONTINUE_DOWNLOADING_FILES),
                                                    LDResources.GIDS_QUESTION,
                                                    MessageBoxButton.YesNo,
                                                    MessageBoxImage.Question) == MessageBoxResult.No)
                                            {
                                                DownloadCancelled = true;
                                            }
                                        }
                                        else
                                        {
                                             MsgBox.Show(
                                                LDResources.GIDS_DOWNLOAD_TIMEOUT,
                                                LDResources.GIDS_INFO,
                                                MessageBoxButton.OK,
                                                MessageBoxImage.Asterisk);
                                        }
                                    }
                                }

                                // This is checked on every callback, after the progress updates,
                                // so a ct cancellation takes effect at the transfer's next report.
                                // It also sets DownloadCancelled and clears success.
                                if (ct.IsCancellationRequested)
                                {
                                    DownloadCancelled = true;
                                    success = false;
                                    return false;  // cancels current file download
                                }

                                return true;
                            }
                        );

                        // A failed read ends the whole loop. Later files get no data, and their
                        // slots keep whatever value was last written to them.
                        if (readSuccess == false)
                        {
                            break;
                        }

                        // This is added only after a complete read, so the next file's progress
                        // starts from the sum of finished files.
                        previousFilesDownloaded += (int)file.FileSize;
                    }
                }
            }
            catch (Exception ioe)
            {
                // Any exception, not only an I/O error, shows the full exception text and makes
                // the method return false.
                MsgBox.Show("IO exception creating download file" + ioe.ToString());
                success = false;
            }

            return success;
        }

        #endregion
    }
}
