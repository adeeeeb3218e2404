/*
 * Connects to a meter through the HLD command interface, checks that the model it reports matches
 * the one expected, and runs the meter's maintenance actions: reset, reboot, format or restore,
 * HVM100 option restore, and firmware upgrade. Connection runs on a BackgroundWorker;
 * backgroundWorker_DoWork hands its outcome back only through shared fields (processSuccess,
 * processJObject, processErrorMsg, SerialNumber, IsClosing), which the completion side must read.
 * Maintenance actions first check meterOperationState and ask the user to confirm, then send
 * numbered sendCommand posts. Several of them finish by setting IsClosing, asking the shell to
 * close the tab and marking the catalog entry's ConnectionState, so the view model is not used
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using BrireTo.SelmeVex.G4.Dialogs;
    using BrireTo.SelmeVex.LDCommon.Core;
    using BrireTo.SelmeVex.LDCommon.Legacy;
    using BrireTo.SelmeVex.LDCommon.Properties;
    using System.Windows.Controls;
    using Microsoft.Win32;
    using System.Net;
    using System.Net.Sockets;
    using System.Collections;

    public partial class MeterViewModel : BaseViewModel
    {
        #region Public Properties
        public bool IsHVM100
        {
            get { return _isHVM100 ; }
            set
            {
                if (_isHVM100 != value)
                {
                    // The IsHVM assignment runs the IsHVM setter, which ignores the value passed,
                    // recomputes from IsHVM100 and IsHVM200, and raises its own change
                    // notification so bindings on IsHVM refresh too.
                    _isHVM100 = value;
                    IsHVM = value;
                    OnPropertyChanged("IsHVM100");
                }
            }
        }
        public bool IsHVM
        {
            get
            {
                // Always derived from the two model flags, so the backing field written by the
                // setter never affects what is read.
                return IsHVM100 || IsHVM200;
            }
            set
            {
                _isHVM = (IsHVM100 || IsHVM200);
                OnPropertyChanged("IsHVM");
            }
        }

        public bool IsMultiFileType
        {
            get
            {
                return _isMultiFileType;
            }
            set
            {
                if(_isMultiFileType != value)
                {
                    _isMultiFileType = value;
                    OnPropertyChanged("IsMultiFileType");
                }
            }
        }

        public string SlmModeButtonTooltip
        {
            get
            {
                return _slmModeButtonTooltip;
            }
            set
            {
                if (_slmModeButtonTooltip != value)
                {
                    _slmModeButtonTooltip = value;
                    OnPropertyChanged("SlmModeButtonTooltip");
                }
            }
        }

        public string FftModeButtonTooltip
        {
            get
            {
                return _fftModeButtonTooltip;
            }
            set
            {
                if (_fftModeButtonTooltip != value)
                {
                    _fftModeButtonTooltip = value;
                    OnPropertyChanged("FftModeButtonTooltip");
                }
            }
        }

        public string AudCalModeButtonTooltip
        {
            get
            {
                return _audCalModeButtonTooltip;
            }
            set
            {
                if (_audCalModeButtonTooltip != value)
                {
                    _audCalModeButtonTooltip = value;
                    OnPropertyChanged("AudCalModeButtonTooltip");
                }
            }
        }

        public string Rt60ModeButtonTooltip
        {
            get
            {
                return _rt60ModeButtonTooltip;
            }
            set
            {
                if (_rt60ModeButtonTooltip != value)
                {
                    _rt60ModeButtonTooltip = value;
                    OnPropertyChanged("Rt60ModeButtonTooltip");
                }
            }
        }

        public uint PageCount
        {
            get
            {
                // Ceiling division of the file count by the page size, with a floor of one page.
                // Example: 25 files at 10 per page gives 2 + 1 = 3; 0 files gives max(0, 1) = 1.
                return (uint)Math.Max(previousFileCount / FileListPageSize + ((previousFileCount % FileListPageSize) == 0 ? 0 : 1), 1L);
            }
        }
        public uint CurrentPageNum
        {
            get
            {
                return _currentPageNum;
            }
            set
            {
                // Clamps the requested page into the range 1 to the page count, using the same
                // ceiling formula as PageCount. Example: with 3 pages, setting 7 stores 3 and
                // setting 0 stores 1.
                if(value > Math.Max(previousFileCount / FileListPageSize + ((previousFileCount % FileListPageSize) == 0 ? 0 : 1), 1L))
                {
                    value = Math.Max((uint)previousFileCount / FileListPageSize + (uint)((uint)previousFileCount % FileListPageSize != 0 ? 1 : 0), 1);
                }
                else if(value < 1)
                {
                    value = 1;
                }
                if(_currentPageNum != value)
                {
                    _currentPageNum = value;
                    OnPropertyChanged("CurrentPageNum");
                    // A new page reloads the file list at once, unless a refresh is already
                    // pending.
                    if(!RefreshFileListPending)
                    {
                        RefreshDataFileList();
                    }
                }
            }
        }

        #endregion Public Properties

        #region Private Methods

        //The DoWork function will contain the task that you want to run asynchronously.
        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker argument is the model name the user selected; every reply is compared
            // against it.
            string modelExpected = e.Argument as string;
            string error = "";

            processSuccess = false;
            if (processJObject == null)
                processJObject = new JObject();
            try
            {
                // The first probe uses the Startup variant of getPageStatus. If the meter answers
                // Busy, one abort is posted and the probe is retried once before falling back to
                // the timed retry loop.
                processSuccess = meterModel.PostCommandToHLD(IpAddress, Port, "/sdk?func=getPageStatus&Startup", "Success", out processJObject);
                //if failed, and the meter is busy and there was a previous command (which didn't get aborted by SBCCommunicationManager), see if we can get out of it.
                if (processSuccess == false)
                {
                    if ((string)processJObject?["Result"] == "Busy")
                    {
                        processSuccess = meterModel.PostCommandToHLD(IpAddress, Port, "/abort", "Aborted", out processJObject);
                        if (processSuccess)
                        {
                            processSuccess = meterModel.PostCommandToHLD(IpAddress, Port, "/sdk?func=getPageStatus&Startup", "Success", out processJObject);
                        }
                    }
                }
                if(processSuccess)
                {
                    // A reply from the wrong model still counts as a successful connection here:
                    // the user is warned, the catalog model is corrected, and the serial-number
                    // branch below still runs.
                    if (!CompareModelNumbers((string)processJObject?["Status"]["sModel"], modelExpected))
                    {
                        processSuccess = true; //we'll handle the Min setback model number actually not being the one attached.
                        MeterIsWrongModelType(meterModel, modelExpected, (string)processJObject?["Status"]["sModel"]);
                    }
                }
                if (processSuccess == false)
                {
                    // How long to keep polling depends on the link: 120 s for serial and analog,
                    // 20 s for USB, 32 s for TCP/IP, and 8 s for any other connection type.
                    int retryWindowSeconds = 8;
                    switch (ConnectionType)
                    {
                        case ConnectionTypes.Serial:
                        case ConnectionTypes.Analog:
                            retryWindowSeconds = 120; //trying to avoid "Failed, the communications port is busy" or else we don't know which comm port is associated to a particular meter
                            break;
                        case ConnectionTypes.USB:
                            retryWindowSeconds = 20;
                            break;
                        case ConnectionTypes.TCPIP:
                            retryWindowSeconds = 32;
                            break;
                    }
                    DateTime startTime = DateTime.Now;
                    bool found = false;
                    int failResponseCount = 3;
                    // Polls plain getPageStatus until the expected model answers, cancellation is
                    // requested, or the window runs out. Exceptions inside one attempt are
                    // recorded in processErrorMsg and polling continues.
                    while ((DateTime.Now - startTime).TotalSeconds < retryWindowSeconds)
                    {
                        try
                        {
                            //a way to get out of this if the user really wants to
                            if (backgroundWorker.CancellationPending)
                            {
                                // Setting e.Cancel makes the completed event report the run as
                                // cancelled. found is set so that no wrong-model warning follows
                                // the break.
                                e.Cancel = true;
                                processErrorMsg = "Cancelled";
                                IsClosing = true; 
                                found = true;
                                break;
                            }
                            //continue to try to connect
                            processSuccess = meterModel.PostCommandToHLD(IpAddress, Port, "/sdk?func=getPageStatus", "Success", out processJObject);
                            if (processSuccess == false)
                            {
                                if ((string)processJObject?["Result"] == "Busy")
                                {
                                    meterModel.PostCommandToHLD(IpAddress, Port, "/abort", "Aborted", out processJObject);
                                    // The continue skips the sleep at the bottom of the loop, so
                                    // after an abort the probe is re-sent at once.
                                    continue; //try again
                                }
                            }
                            if (processSuccess == true)
                            {
                                if (CompareModelNumbers((string)processJObject?["Status"]["sModel"], modelExpected))                            
                                {
                                    found = true;
                                    break;
                                }
                                else
                                {
                                    processSuccess = false;  //POST worked, but we expected a different model than we got
                                    failResponseCount--;
                                }
                            }
                        }
                        catch (Exception ev)
                        {
                            error = ev.Message;                            
                            processErrorMsg = error;
                        }
                        // Analog links wait 1000 ms between attempts; every other link waits 300
                        // ms.
                        if (ConnectionType == ConnectionTypes.Analog)
                            Thread.Sleep(1000);
                        else
                            Thread.Sleep(300);
                    }
                    if (found == false)
                    {
                        try
                        {
                            // Warns with whatever model the last reply carried. If there was no
                            // usable reply, the lookup throws and the empty catch drops the
                            // warning.
                            MeterIsWrongModelType(meterModel, modelExpected, (string)processJObject["Status"]["sModel"]);
                        }
                        catch { }
                    }
                }
                else if(processJObject?["Status"] !=null && processJObject["Status"]["sSerialNumber"] != null)
                {
                    SerialNumber = processJObject["Status"]["sSerialNumber"].ToString();
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                processErrorMsg = error;
            }

            return;
        }

        //called after HLDS.exe confirmed that the meter on the port was not the expected model
        private void MeterIsWrongModelType(MeterModel metermodel, string specified, string attached)
        {
            MeterType attachedType = MeterType.S831;
            // Empty or null names are shown and converted as "None", so the message and the
            // catalog lookup always get a model name.
            specified = string.IsNullOrEmpty(specified) ? MeterType.None.ToString() : specified;
            attached = string.IsNullOrEmpty(attached) ? MeterType.None.ToString() : attached;

            string msg = String.Format(Resources.GIDS_selectedMeterIsIncorrectModel, specified, attached);
            MsgBox.Show(msg,    
                Resources.GIDS_WARNING, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation, 
                System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
            LogFile.WriteLog(msg);

            // The catalog entry is found by the expected model and this tab's IP address, and its
            // Model is then replaced with the type the meter actually reported.
            attachedType = ConvertStringToModel(attached);
            MeterCatalog.SetProperty(MeterCatalog.GetMeterByValue(ConvertStringToModel(specified), "", meterModel.IpAddress, 0, MeterUniqueId.ConnectionStates.Unknown, "").ID, "Model", attachedType);
        }

        public static MeterType ConvertStringToModel(string modelStr)
        {
            // Any name containing "831" but not "M831" is normalised to "M831", e.g. "831C"
            // becomes "M831", so all 831 variants map to one enum value.
            modelStr = modelStr.Contains("831") && !modelStr.Contains("M831") ? "M831" : modelStr;
            MeterType result;
            try
            {
                result = (MeterType)Enum.Parse(typeof(MeterType), modelStr, ignoreCase: true);
                // Enum.Parse also accepts numeric strings such as "99". IsDefined turns any number
                // that is not a declared member into None, and any parse failure is also mapped to
                // None.
                if (!Enum.IsDefined(typeof(MeterType), result))
                    result = MeterType.None;
            }
            catch
            {
                result = MeterType.None;
            }
            return result;
        }

        private bool CompareModelNumbers(string model1, string model2)
        {
            bool ret = false;
            // Besides an exact match, any two names that both contain "831", or both contain
            // "LxT", count as the same family. Example: "831C" and "M831" compare equal.
            if (model1 == model2)
                ret = true;
            else if (model1.Contains("831") && model2.Contains("831"))
                ret = true;
            else if (model1.Contains("LxT") && model2.Contains("LxT"))
                ret = true;
            return ret;
        }

        private void GetHeaderFromConnection(JObject jsonObject)
        {
            if (jsonObject["Status"] != null && jsonObject["Status"]["sSerialNumber"] != null)
            {
                string serialN = (string)jsonObject["Status"]["sSerialNumber"];
                string tempModelN = (string)jsonObject["Status"]["sModel"];
                // "LxT SE" is tested first because it is more specific. LxT1 and LxT2 map to a
                // second display name, and any other model is shown as reported, followed by the
                // serial number.
                if (tempModelN.Contains("LxT SE"))
                    tempModelN = Resources.GIDS_SoundExpertLxT;
                else if (tempModelN.Contains("LxT1") || tempModelN.Contains("LxT2"))
                    tempModelN = Resources.GIDS_SoundTrackLxT;
                Header = tempModelN + " " + serialN;
            }
        }

        private void CancelConnectionAttempt(string str)
        {
            // Only requests cancellation. The worker notices it at the top of its next retry
            // iteration, so a post already in progress still finishes first.
            if (backgroundWorker != null)
                backgroundWorker.CancelAsync();
            IsClosing = true;
        }

        private LDError UpdateCalHistoryLog(MeterModel meter)
        {
            LDError error = LDError.LDERR_NoError;
            IList<Calibration> calibrations = new List<Calibration>();
            PreampType maxPreampType;
            CalHistory2_t ch;

            // The highest valid preamp type depends on the model; any stored preamp code above it,
            // or negative, is reset to 0 below before its name is looked up.
            switch (meter.MeterType)
            {
                case MeterType.M831:
                    maxPreampType = PreampType.PT_BODY_1P5IN_CSR;
                    break;
                default:
                    maxPreampType = PreampType.PT_FREE_HALFIN_CLASS1A;
                    break;
            }

            Tuple<LDError, CalHistory2_t> rtn = meter.ReadCalHistories();
            error = rtn.Item1;
            ch = rtn.Item2;

            if (error == LDError.LDERR_NoError)
            {
                // A null type array means the meter returned no calibration table, so only the
                // check history (for M831) can add entries.
                if (ch.type != null)  //at least 1 calibration entry
                {
                    for (int type = 0; type < SlmConstants.CalTypes; type++)
                    {
                        for (int his = 0; his < SlmConstants.CalHists; his++)
                        {
                            // Slots with a zero calibration date are treated as empty and skipped.
                            // Legacy calibrations carry no standard level, so 0 is passed.
                            if (ch.type[type].data[his].calibrationDate > 0)
                            {
                                CalData2_t calData = ch.type[type].data[his];

                                if (0 > calData.preampType || maxPreampType < (PreampType)calData.preampType)    //modified 12/30/2019  Earlier SW builds did not filter out invalid preamp types
                                    calData.preampType = 0;

                                string preampName = SlmLegacy.GetPreampName(meter.MeterType, (PreampType)calData.preampType);
                                float standardLvl = 0f;
                                Calibration cal = new Calibration(CalibrationType.LegacyCalibration, preampName, meter.Model, meter.SerialNumber, calData, standardLvl);
                                calibrations.Add(cal);
                            }
                        }
                    }
                }

                //VerA
                if (MeterType.M831 == meter.MeterType)
                {
                    // Only the M831 also keeps a calibration-check history. Its error code
                    // replaces the one from the calibration read, so a failure here is what the
                    // method returns.
                    Tuple<LDError, CalCheckHistory_t> rtn2 = meter.ReadCalCheckHistories();
                    error = rtn2.Item1;
                    CalCheckHistory_t ch2 = rtn2.Item2;

                    if (error == LDError.LDERR_NoError && ch2.data != null)
                    {
                        for (int his = 0; his < SlmConstants.CalHists; his++)
                        {
                            if (ch2.data[his].calibrationDate > 0)
                            {
                                CalData2_t calData2 = ch2.data[his];
                                if (0 > calData2.preampType || maxPreampType < (PreampType)calData2.preampType)    //modified 4/30/2020  Earlier SW builds did not filter out invalid preamp types
                                    calData2.preampType = 0;

                                string preampName = SlmLegacy.GetPreampName(meter.MeterType, (PreampType)calData2.preampType);
                                // Unlike plain calibrations, each check slot has its own reference
                                // level, taken from the same slot index.
                                float standardLvl = ch2.standardLevel[his];
                                Calibration cal = new Calibration(CalibrationType.LegacyCalCheck, preampName, meter.Model, meter.SerialNumber, calData2, standardLvl);
                                calibrations.Add(cal);
                            }
                        }
                    }
                }

                // The collected entries are broadcast to the calibration history log only when at
                // least one was found.
                if (calibrations.Count > 0)
                    App.Messenger.NotifyColleagues("Add Calibration", calibrations);
            }
            return error;
        }
        #endregion  Private Methods

        #region Public Methods

        #region UI Button Events
        public bool ClickedReset()
        {
            // Despite its name, true means the reset went ahead. The method returns false when the
            // user cancels at either prompt.
            bool cancelReset = true;
            if (meterOperationState == StateButtons.Run || meterOperationState == StateButtons.Pause)
            {
                if (MsgBox.Show(Resources.GIDS_MUST_STOP_BEFORE_RESET, Resources.GIDS_MUSTSTOP, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.None,
                    System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways) == System.Windows.MessageBoxResult.OK)
                {
                    // A running or paused meter is stopped first. The 500 ms pause gives the meter
                    // time to leave Run before the unsaved-data check and reset are sent.
                    MeterStopCommand();
                    Thread.Sleep(500);
                }
                else
                    cancelReset = false;
            }
            if (cancelReset)
            {
                if (CheckForUnsavedData()) //this bypasses the checking of RunDataStore and RunDataReset flags, which are stuck on
                {

                    MessageBoxResult rslt = MsgBox.Show(Resources.GIDS_UNSAVED_DATA_WARNING, Resources.GIDS_SAVE + "?", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question,
                        System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    if (rslt == System.Windows.MessageBoxResult.Yes)  //This actually means OK, it will store the data
                    {
                        // Waits for the store to finish, pauses, and only then resets, so the
                        // stored data is written before the reset clears it.
                        MeterStoreCommand().Wait();
                        Thread.Sleep(500);
                        MeterResetCommand();
                    }
                    else if (rslt == System.Windows.MessageBoxResult.No)
                    {
                        MeterResetCommand();
                    }
                    else
                        cancelReset = false;
                }
                else
                    MeterResetCommand();
            }

            return cancelReset;
        }

        public void ClickedReboot()
        {
            string cmd;
            JObject jsonObj;
            // The display name drops the leading "M", e.g. "M831" is shown as "831", and is passed
            // twice because the message template uses it in two places.
            string modelString = meterModel.Model.Replace("M831", "831");
            if (meterOperationState == StateButtons.Run || meterOperationState == StateButtons.Pause)
            {
                if (MsgBox.Show(string.Format(Resources.GIDS_MUST_STOP_REBOOT, modelString, modelString), Resources.GIDS_MUSTSTOP, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.None,
                    System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways) == System.Windows.MessageBoxResult.OK)    //if the user selected OK to stop the meter, then send the Stop command.
                {
                    // Command 257 stops the meter. If the stop post fails, an error is shown but
                    // the reboot confirmation still follows.
                    cmd = string.Format("/sdk?func=sendCommand&id={0}", 257);
                    if (!meterModel.PostCommandToHLD(IpAddress, Port, cmd, "Success", out jsonObj))
                        MsgBox.Show(Resources.GIDS_STOP_COMMAND_ERROR, Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand,
                            MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }
                else
                    return;
            }
            if (MsgBox.Show(Resources.GIDS_ARE_YOU_SURE, Resources.GIDS_rebootMeter, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways) == System.Windows.MessageBoxResult.OK) //if the user wants to reboot even without command cancel
            {
                // The tab is marked as closing before the reboot is sent. The post runs on a pool
                // thread, and the tab-close message follows it there.
                IsClosing = true;
                Task.Run(() =>
                {
                    cmd = string.Format("/sdk?func=sendCommand&id={0}&speed", 33699);  //It does nothing to include a speed argument.
                    if (!meterModel.PostCommandToHLD(IpAddress, Port, cmd, "Success", out jsonObj))
                        MsgBox.Show(Resources.GIDS_REBOOT_COMMAND_ERROR, Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Hand,
                            MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                    App.Messenger.NotifyColleagues("Close Active Tab Quietly", Header);
                    return;
                });
                try
                {
                    // Runs on the calling thread right after Task.Run, so the catalog state may
                    // change before the reboot post has returned. Any exception from the catalog
                    // is ignored.
                    MeterCatalog.SetProperty(meterModel.CatalogID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
                }
                catch { }
            }
        }

        public void ClickedFormatRestore(bool restoreOnly)
        {
            string warningMesg;
            string modelString = meterModel.Model.Replace("M831", "831");
            // Format or restore is refused, not offered, while the meter is running or paused; the
            // user must stop it first.
            if (meterOperationState == StateButtons.Run || meterOperationState == StateButtons.Pause)
            {
                warningMesg = Resources.GIDS_MUSTSTOPLXT;   
                MsgBox.Show(String.Format(warningMesg, modelString, modelString), Resources.GIDS_MUSTSTOP, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                return;
            }
            // HVM200 models get a warning that also mentions their WiFi settings.
            if (_isHVM200)
            {
                warningMesg = String.Format(Resources.GIDS_FORMAT_RESTORE_WITH_WIFI, modelString);
            }
            else
            {
                warningMesg = String.Format(Resources.GIDS_FORMATWARNING, modelString);
            }

            if (MsgBox.Show(warningMesg, "", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question,
                    System.Windows.MessageBoxResult.No, System.Windows.WindowStyle.None, MsgBox.DontShowList.ShowAlways) == System.Windows.MessageBoxResult.Yes)
            {
                string cmd;
                JObject jsonObj;
                // Command 1, the same id MeterResetCommand sends, goes out first and its result is
                // ignored.
                cmd = string.Format("/sdk?func=sendCommand&id={0}", 1);
                meterModel.PostCommandToHLD(IpAddress, Port, cmd, "Success", out jsonObj);

                IsClosing = true;
                // Restore-only sends 37145. For a full format, the "831C" model uses a different
                // cmd form; every other model sends 37136.
                if (restoreOnly)
                {
                    cmd = string.Format("/sdk?func=sendCommand&id={0}", 37145);
                }
                else if (meterModel.Model == "831C")
                {
                    cmd = String.Format("/sdk?func=cmd&p1=0&p2={0}&id=1001", 130);
                }
                else
                {
                    cmd = string.Format("/sdk?func=sendCommand&id={0}", 37136);
                }
                bool ok = meterModel.PostCommandToHLD(IpAddress, Port, cmd, "Success", out jsonObj);

                            
                // An IoError result is reported as "sent", not as a failure, because the meter can
                // drop the link while it formats.
                if(jsonObj != null &&(string)jsonObj["ResultName"] == "IoError")  //Common HLD error when Format / Restore is sent but meter is not 
                {
                    MsgBox.Show(Resources.GIDS_FORMAT_RESTORE_SENT_TO_METER, Resources.GIDS_SENT_COMMAND,
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                }
                else if(!ok)  //We have already closed the viewmodel at this point so we have no recourse.
                {
                    MsgBox.Show(Resources.GIDS_FORMAT_RESTORE_UNSUCCESSFUL, "", 
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                }

                // In every outcome after confirmation the tab is closed and the catalog entry goes
                // back to Unknown.
                App.Messenger.NotifyColleagues("Close Active Tab Quietly", Header);
                try
                {
                    MeterCatalog.SetProperty(meterModel.CatalogID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
                }
                catch { }
            }
        }

        public void ClickedRestoreHVM100(string code, string serial, Action<bool> callback)
        {
            // The callback is told false at once, before the request starts, and true only when
            // the reply handler runs, so a caller can show a busy state between the two.
            if(callback != null)
                callback.Invoke(false);
            meterModel.GetJSONAsync(
                "/sdk?func=restoreoptions" +
                "&code="+code+
                "&serial="+serial, "Success", (json) =>
                {
                    if (callback != null)
                        callback.Invoke(true);
                });
        }

        public bool CheckForUnsavedData()
        {
            // An auto-store setting of 2 (Off) means there is never unsaved data to warn about.
            if (meterModel.jSystemProperties != null && meterModel.jSystemProperties["TAG_AUTO_STORE"] != null && (int)meterModel.jSystemProperties.SelectToken("TAG_AUTO_STORE",false) == 2) //Note TAG_AUTO_STORE is an externalListOption  Value 2 = Off
                return false;
            // Otherwise, data counts as unsaved when it has been neither stored nor reset.
            bool bCheck = !(runFlags_dataStored || runFlags_dataReset);
            // For an 831 in FFT mode the test differs: data counts as unsaved only when it was not
            // reset and the wait flag is set.
            if (meterModel.Is831() && MeterInstrumentMode == InstrumentMode.Fft)
                bCheck = !runFlags_dataReset && runFlags_dataWait;
            return bCheck;
        }

        internal static long IpToInt(string ipOrHostName)
        {
            IPAddress ip;
            // Host names are resolved with DNS and the first address returned is used. An empty
            // result throws ArgumentException.
            if (!IPAddress.TryParse(ipOrHostName, out ip))
            {
                IPAddress[] hostEntry = Dns.GetHostAddresses(ipOrHostName);
                if (hostEntry.Length > 0)
                {
                    ip = hostEntry[0];
                }
                else
                {
                    throw new ArgumentException("ipOrHostName does not resolve to a usable endpoint.");
                }
            }
            return (UInt32)IPAddress.NetworkToHostOrder(BitConverter.ToInt32(ip.GetAddressBytes(), 0));
        }

        internal void ReleaseMeterToUpgrader()
        {
            // A TCP/IP meter is told to disconnect first, so the upgrader can open its own
            // session.
            if (ConnectionTypes.TCPIP == this.ConnectionType)
            {
                JObject response = null;
                this.meterModel.PostCommandToHLD("/sdk?func=Disconnect&Speed", "Success", out response);
            }
            if (this.mHLDProcess != null)
            {
                // The HLD process gets up to 1.5 s to exit after the polite shutdown, then Kill is
                // called. Any exception from Kill is ignored.
                this.CloseDownNicely();
                this.mHLDProcess.WaitForExit(1500);
                try
                {
                    this.mHLDProcess.Kill();
                    this.mHLDProcess = null;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The connection string SlmUpload takes for this meter's link (a TCP/IP tab's own
        /// ConnectionString is "address:port"); UpgradeMeter and the upgrade dialog's Upload use it.
        /// </summary>
        internal string UpgradeConnectString()
        {
            string connect = this.ConnectionString;
            if (ConnectionTypes.USB == this.ConnectionType)
            {
                // With no model or serial known, the second ';'-separated field of the USB
                // connection string is reused. Otherwise the id is built from them; e.g. serial
                // "831 12345" and model "831C" give "USB;S12345M831C;300".
                if (this.ModelNumber == "" || this.SerialNumber == "")
                {
                    connect = "USB;" + this.ConnectionString.Split(';')[1] + ";300";
                }
                else
                {
                    connect = string.Format("USB;S{0}M{1};300", this.SerialNumber.Replace("831 ", ""), this.ModelNumber.Trim());
                }
            }
            else if (ConnectionTypes.TCPIP == this.ConnectionType)
            {
                long ipAsNumber = IpToInt(this.IpAddress);
                // The IP address is passed as a number from IpToInt, along with the tab's port,
                // the fixed 8000, and the password.
                connect = string.Format("IPSBC;{0};{1};{2};{3}", ipAsNumber, this.Port, 8000, this.Password);
            }
            return connect;
        }

        public bool UpgradeMeter(MeterUniqueId meter, String connector = "", bool force = false)
        {
            string connect = this.ConnectionString;
            this.SuspendStatus = true;
            // Device id 1 skips the whole upgrade. The method returns true whether or not an
            // upgrade was started, and it returns before the upgrade finishes.
            if (this.DeviceID != 1)
            {
                connect = this.UpgradeConnectString();
                // The caller's connector replaces the computed string only when it is non-empty
                // and force is set.
                if (connector != "" & force)
                {
                    connect = connector;
                }
                // The meter and the HLD process are released before the upgrade starts, so the
                // uploader can take the link.
                this.ReleaseMeterToUpgrader();
                App.Messenger.NotifyColleagues<string>("831A firmware upgrade in progress", "start");
                // The upgrade UI runs on the WPF dispatcher because it shows dialogs. Task.Run
                // only queues that work, so UpgradeMeter does not block.
                Task.Run<DispatcherOperation>((Func<DispatcherOperation>)(() => Application.Current.Dispatcher.BeginInvoke((Delegate)new Action(async () =>
                {
                    string serialNum = this.SerialNumber;
                    MeterUniqueId thMeter = new MeterUniqueId(MeterType.S831, serialNum, this.IpAddress, this.Port);
                    try
                    {
                        System.Windows.Forms.Application.EnableVisualStyles();
                        if (meter != null)
                        {
                            // While the upgrade runs, the catalog shows a USB or TCP upgrading
                            // state, chosen by connection type.
                            if (ConnectionTypes.USB == this.ConnectionType)
                                MeterCatalog.SetProperty(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.UsbUpgrading);
                            else
                                MeterCatalog.SetProperty(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.TcpUpgrading);
                        }

                        // INT-ET upgrades skip the wizard: the user picks a firmware file, and the
                        // upload runs on a pool thread so the dispatcher stays free.
                        if (this.UpgradingIntEt)
                        {
                            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog()
                            {
                                Filter = "831-INT-ET Firmware Files|831-INT-ET*|All Files (*.*)|*.*||\n"
                            };
                            bool? dialogResult = ofd.ShowDialog(Application.Current.MainWindow);
                            if (dialogResult == true && dialogResult != null)
                                await Task.Run<int>(() => { return UploadNoWizard(SBCUploadType.IntEtFW, connect, ofd.FileName, true); });
                        }
                        else
                        {
                            UploadFirmwareWizardG4(connect, true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        if (meter != null)
                            MeterCatalog.SetProperty(meter.ID, "ConnectionState", MeterUniqueId.ConnectionStates.Known);
                        App.Messenger.NotifyColleagues<string>("831A firmware upgrade in progress", "finished");
                        App.Messenger.NotifyColleagues<string>("Close the Cancel Connection Dialog", "");
                    }
                }), Array.Empty<object>())));
            }
            return true;
        }

        public string GetErrorFromJson(JObject json)
        {
            // The message is built as Result, then ".  ", then Message; e.g. Result "Busy" and
            // Message "x" give "Busy.  x". A missing token becomes empty text. The result is also
            // kept in sLastCommandError.
            sLastCommandError = (string)json.SelectToken("Result", false);
            sLastCommandError += ".  " + (string)json.SelectToken("Message", false);
            return sLastCommandError;
        }

        #endregion UI Button Events

        #region Meter Command API
        public bool MeterResetCommand()
        {
            JObject jsonObj = null;
            // Command id 1, the same one ClickedFormatRestore sends before formatting.
            string cmd = string.Format("/sdk?func=sendCommand&id={0}", 1);
            bool ok = meterModel.PostCommandToHLD(IpAddress, Port, cmd, "Success", out jsonObj);
            // Pauses for cmdDelay after the post, whatever the result, so the next command does
            // not reach the meter too soon.
            Thread.Sleep(cmdDelay);
            return ok;
        }
        #endregion

        #endregion  Public Methods
    }
}
