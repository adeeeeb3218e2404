/*
 * Reads and writes meter settings through meterModel: calibration data (calibrators, microphones,
 * preamp values), certification interval and reminder, lock settings and the meter clock. Reads
 * use SDK JSON calls whose callbacks either fill CalSettings or pass a model to a caller's done
 * delegate. Writes go through SendPropertyToMeter with a tag id, type name and index, and one
 * error box reports any failed write. CalSettings holds the edited values and CalSettingsCache
 * holds the last values read from or written to the meter, so GetCalSettingsFromMeter should fill
 * both before SendCalSettingsToMeter compares them by index. Clock calls time each HLD post and
 * fold the duration into a running average shared under _timeLock.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading.Tasks;
using SpreadsheetGear;
using NodaTime;
using NodaTime.TimeZones;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Packaging;
using System.IO.Ports;
using BrireTo.SelmeVex.GalviLia.Utilities;

using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Helpers;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.Dialogs;
using LDCommon = BrireTo.SelmeVex.LDCommon;
using BrireTo.SelmeVex.GalviLia.Models;

using static BrireTo.SelmeVex.G4.Core.MeterUniqueId;
using System.Windows.Automation;




namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        /// <summary>
        /// Swaps the invariant decimal separator for the current culture's separator and then
        /// strips leading zeros. For example, under a ',' culture "01.5" becomes "01,5" and then
        /// "1,5". The loop stops at a lone "0", so "00" ends as "0", and an empty string is
        /// returned unchanged.
        /// </summary>
        private static string LocalizeFirmwareVersion(string fwver)
        {
            var localized = string.Empty;
            var invariantNumFmt = CultureInfo.InvariantCulture.NumberFormat;
            var currentNumFmt = CultureInfo.CurrentCulture.NumberFormat;
            // When both cultures use the same separator, the string is used exactly as given.
            if (invariantNumFmt.NumberDecimalSeparator != currentNumFmt.NumberDecimalSeparator)
            {
                localized = fwver.Replace(invariantNumFmt.NumberDecimalSeparator, currentNumFmt.NumberDecimalSeparator);
            }
            else
            {
                localized = fwver;
            }

            // trim off leading '0's, so if the firmcomp change updates x.a5 to x.b5 and the meter uses x.0b5, we can find a match
            while (localized != "" && localized != "0" && localized[0] == '0')
            {
                localized = localized.Substring(1);
            }

            return localized;
        }

        /// <summary>
        /// Reverses only the separator swap done by LocalizeFirmwareVersion, so "1,5" under a ','
        /// culture becomes "1.5". Leading zeros that LocalizeFirmwareVersion removed are not
        /// restored.
        /// </summary>
        private static string UnlocalizeFirmwareVersion(string fwver)
        {
            var unlocalized = string.Empty;
            var invariantNumFmt = CultureInfo.InvariantCulture.NumberFormat;
            var currentNumFmt = CultureInfo.CurrentCulture.NumberFormat;
            if (invariantNumFmt.NumberDecimalSeparator != currentNumFmt.NumberDecimalSeparator)
            {
                unlocalized = fwver.Replace(currentNumFmt.NumberDecimalSeparator, invariantNumFmt.NumberDecimalSeparator);
            }
            else
            {
                unlocalized = fwver;
            }
            return unlocalized;
        }
        /// <summary>
        /// Records the state in three places: the SLM_STATE entry of the main window's shared
        /// status list (as the enum name), meterModel.State (as its integer), and the status tiles.
        /// The tiles are rebuilt later on the UI thread through BeginInvoke. The lookup takes
        /// FirstOrDefault and sets Value directly, so an SLM_STATE entry must exist in the list.
        /// </summary>
        public void UpdateMeterState(StateButtons state)
        {
            MainWindow.MasterStatusObjectList.StatusComponentList.Where(X => X.ItemID == SlmStatusItem.ID.SLM_STATE).FirstOrDefault().Value = state.ToString();
            meterModel.State = (int)state;
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                LoadStatusList(MeterStatusList, statusTileSize);
            }));
        }

        /// <summary>
        /// Halves the latency before splitting it into whole seconds and rounded milliseconds. For
        /// example, 3.5 becomes 1.75, giving 1 second and 750 ms. A halved value of 0.9996 gives 0
        /// seconds and 1000 ms, because the fraction is rounded rather than carried.
        /// </summary>
        public void ConvertLatencyToSecAndMillisec(double latency, out int seconds, out int milliseconds)
        {
            latency = latency / 2;
            seconds = (int)Math.Truncate(latency);
            milliseconds = (int)Math.Round((latency - Math.Truncate(latency)) * 1000);
        }

        /// <summary>
        /// Compares lostConnectionCounter, which is updated elsewhere, with a threshold picked by
        /// connection kind: 2 for USB, 3 for TCP/IP, 2 for HVM when neither matches, and 3
        /// otherwise. Once the threshold is reached and the tab is not already closing, CloseMeter
        /// is called once.
        /// </summary>
        public void CheckLostConnection()
        {
            int numTries = 3;
            if (ConnectionType == ConnectionTypes.USB)
            {
                numTries = 2; // lower than TCP/IP because USB had a delay in sending covering for the Main connection on USB
            }
            else if (ConnectionType == ConnectionTypes.TCPIP)
            {
                numTries = 3;
            }
            else if (IsHVM)
            {
                numTries = 2;
            }

            // While a file is downloading the counter is forced back to 0, so the threshold check
            // cannot fire during a download.
            if (DownloadingFile)
            {
                lostConnectionCounter = 0;
            }

            if (lostConnectionCounter >= numTries && !IsClosing)
            {
                if (mHLDProcess == null || mHLDProcess.HasExited)
                {
                    if (ConnectionTypes.TCPIP != ConnectionType)
                    {
                        CloseMeter();
                        return;
                    }
                }
                CloseMeter();
            }
            
        }

        /// <summary>
        /// Closes the tab of a meter whose connection was lost. The lost-connection box is queued
        /// to the UI thread only on the first call, and IsClosing is set right after that so repeat
        /// calls skip the box. The pause, the close request and the catalog update run on every
        /// call.
        /// </summary>
        private void CloseMeter()
        {
            if (!IsClosing)
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
                {
                    MsgBox.Show(string.Format(LDCommon.Properties.Resources.GIDS_LOST_CONNECTION), "", MessageBoxButton.OK, MessageBoxImage.None);
                }));

                IsClosing = true;
            }

            // Pauses for 500 ms through the message-pump helper before the close request is sent.
            LDCommon.Utilities.MessagePump.SleepWithPump(500);
            LogFile.WriteLog("CheckLostConnection() calling CloseTab() via message");
            // Asks the tab owner, through the messenger, to close the tab identified by Header.
            App.Messenger.NotifyColleagues("Close Active Tab Quietly", (object)Header);

            // Sets the meter's catalog entry to ConnectionStates.Unknown. Any exception from the
            // catalog update or the log write is swallowed, so closing still completes.
            try
            {
                MeterCatalog.SetProperty(meterModel.CatalogID, "ConnectionState", MeterUniqueId.ConnectionStates.Unknown);
                LogFile.WriteConnectionsLog(string.Format("CloseMeter(): Setting meter connection state to 'Known' -- {0}, {1}", Header, meterModel.SerialNumber), false);
            }
            catch
            {

            }
            

        }

        /// <summary>
        /// Enables the cal check button only for preamp names containing "426" or "2103", and only
        /// while the meter is not calibrating. While calibrating with such a preamp the flag is
        /// left as it was. Any other preamp name disables the button.
        /// </summary>
        private void EnableCalCheckButtonIfCorrectPreamp(string preampName)
        {
            if (preampName.Contains("426") || preampName.Contains("2103"))
            {
                if (meterOperationState!= StateButtons.Calibrating)
                    CalSettings.EnableCalCheckButton = true;
            }
            else
            {
                CalSettings.EnableCalCheckButton = false;
            }
        }
        /// <summary>
        /// A local Calibrating or Store operation state takes priority, and in that case the run
        /// flags are not read, so the runFlags_* fields keep their earlier values. Otherwise the
        /// first set bit decides, in the order Run (bit 0), Pause (bit 9), RunPending (bit 2), and
        /// Stop if none is set. For example, 0x00000205 has bits 0, 2 and 9 set and yields Run.
        /// </summary>
        public StateButtons GetMeterState(uint runFlags)
        {
            // We need to account for multiple configurations
            StateButtons newState = StateButtons.Stop;

            if (this.meterOperationState == StateButtons.Calibrating)
            {
                newState = StateButtons.Calibrating;
            }
            else if (this.meterOperationState == StateButtons.Store)
            {
                newState = StateButtons.Store;
            }
            else
            {
                if ((runFlags & 0x00000001u) == 0x00000001u)
                {
                    newState = StateButtons.Run;
                }
                else if ((runFlags & 0x00000200u) == 0x00000200u)
                {
                    newState = StateButtons.Pause;
                }
                else if ((runFlags & 0x00000004u) == 0x00000004u)
                {
                    newState = StateButtons.RunPending;
                }
                else
                {
                    newState = StateButtons.Stop;
                }

                // Each data flag is first cleared and then set from its own bit, independent of
                // the chosen state: valid from bit 31, stored from bit 29, wait from bit 27 and
                // reset from bit 28.
                runFlags_dataValid = false;
                if ( (runFlags & 0x80000000u) == 0x80000000u )
                { runFlags_dataValid = true; }
                runFlags_dataStored = false;
                if ( (runFlags & 0x20000000u) == 0x20000000u)
                { runFlags_dataStored = true; }
                runFlags_dataWait = false;
                if ( (runFlags & 0x08000000u) == 0x08000000u)
                { runFlags_dataWait = true; }
                runFlags_dataReset = false;
                if ( (runFlags & 0x10000000u) == 0x10000000u)
                { runFlags_dataReset = true; }
            }

            // The ops buttons are told to refresh on every call, including when the state came
            // from the local operation state.
            App.Messenger.NotifyColleagues("Update state of Ops buttons", "");

            return newState;
        }

        /// <summary>
        /// Once the file is downloaded from the meter, continue on to
        /// translate the file if requested
        /// </summary>
        public virtual void OnTranslateAndProcessFile(string filename, bool exportToXlsx, bool displayFile,
            bool downloaded = false)
        {
            // we're done here
            DisplayFileEventArgs args = new DisplayFileEventArgs();

            args.FileToTranslate = filename;
            args.ExportToXlsx = exportToXlsx;
            args.DisplayXlsxFile = displayFile;
            args.FileWasDownloaded = downloaded;
            // The automerge choice is read from MainWindowViewModel when this is called rather
            // than being passed in by the caller.
            args.AutomergeHvm100Recs = MainWindowViewModel.AutomergeHVM100Records;

            OnTranslateAndLoadFile(args);
        }

        //=============================================
        //
        //  CALIBRATION SETTINGS
        //
        //=============================================

        #region CAL_SETTINGS

        public CalSettingsModel CalSettings
        {
            get { return _calSettings; }
            // Raises the change notification only when a different instance is assigned; edits to
            // fields of the current instance do not pass through this setter.
            set
            {
                if (_calSettings != value)
                {
                    _calSettings = value;
                    OnPropertyChanged("CalSettings");
                }
            }
        }

        /// <summary>
        /// Calls getCalSettings and rebuilds CalSettings from the reply. JSON is parsed on the
        /// callback's thread, while every list and property change is queued through
        /// Dispatcher.BeginInvoke. WPF runs same-priority queued items in order, so the lists are
        /// cleared before they are refilled, and the final step sees the complete lists. Errors
        /// passed to the Catch handler are logged and shown in an information box.
        /// </summary>
        public Task GetCalSettingsFromMeter()
        {
            return TaskUtility.Catch<Exception>(
                meterModel.CallSdkGetJson("getCalSettings").Then(jsonObj => {

                    // A null reply, a missing Result or a Result without "Success" leaves
                    // CalSettings and the cache untouched, and no message is shown.
                    if (jsonObj != null && jsonObj["Result"] != null && jsonObj["Result"].ToString().Contains("Success"))
                    {
                        // clear the calibrator list
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            CalSettings.CalibratorList.Clear();
                        }));

                        // reload it from meter
                        for (var i = 0; i < jsonObj["CalSettings"]["calibrators"].Count(); i++)
                        {
                            // Values are read on the calling thread into variables declared inside
                            // the loop, so each queued Add captures its own name, level and
                            // frequency.
                            var name = jsonObj["CalSettings"]["calibrators"][i]["name"].ToString();
                            float level = (float)jsonObj["CalSettings"]["calibrators"][i]["level"];
                            float frequency = (float)jsonObj["CalSettings"]["calibrators"][i]["freq"];

                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                CalSettings.CalibratorList.Add(new CalibratorModel(name, level, frequency));
                            }));

                        }

                        // if there is at least one calibrator, select it
                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            CalSettings.SelectedCalibrator = 0;
                            CalSettings.MicrophonesList.Clear();
                        }));

                        // selectedMic stays 0 when no microphone name matches currentMic. The
                        // lambda queued after the loop reads its final value, and if several names
                        // match, the last match wins.
                        int selectedMic = 0;
                        for (var i = 0; i < jsonObj["CalSettings"]["preamp"]["mics"].Count(); i++)
                        {
                            var name = jsonObj["CalSettings"]["preamp"]["mics"][i]["name"].ToString();
                            float sensitivity = (float)jsonObj["CalSettings"]["preamp"]["mics"][i]["sensitivity"];
                            float noiseFloor = (float)jsonObj["CalSettings"]["preamp"]["mics"][i]["noiseFloor"];

                            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                CalSettings.MicrophonesList.Add(new MicrophoneModel(name, sensitivity, noiseFloor));
                            }));

                            if (name == jsonObj["CalSettings"]["preamp"]["currentMic"].ToString())
                            {
                                selectedMic = i;
                            }
                        }

                        Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // The microphone selection is applied before the preamp fields below
                            // are set.
                            this.MicSelectionChanged(selectedMic);
                            // A missing or malformed preamp field stops the assignments at that
                            // field and the exception is swallowed. Later fields keep their old
                            // values, but the cache is still refreshed below.
                            try
                            {
                                CalSettings.PreampName = jsonObj["CalSettings"]["preamp"]["name"].ToString();
                                CalSettings.PreampID = (int)jsonObj["CalSettings"]["preamp"]["id"];
                                CalSettings.SelectedMicName = jsonObj["CalSettings"]["preamp"]["currentMic"].ToString();
                                CalSettings.SystemSensitivity = (float)jsonObj["CalSettings"]["preamp"]["sensitivity"];
                                CalSettings.NominalSensitivity = (float)jsonObj["CalSettings"]["preamp"]["nominal"];
                                CalSettings.SelfNoise = (float)jsonObj["CalSettings"]["preamp"]["selfNoise"];
                            }
                            catch
                            {

                            }
                            // The displayed calibrator level follows the first calibrator; with an
                            // empty list it keeps its previous value.
                            if (CalSettings.CalibratorList.Count > 0)
                                CalSettings.CalibratorLevel = CalSettings.CalibratorList[0].Level;
                            // Snapshots the loaded values as CalSettingsCache.
                            // SendCalSettingsToMeter passes each edited field with its cached
                            // counterpart and updates the cache after each successful write.
                            CalSettingsCache = new CalSettingsModel(CalSettings);
                        }));
                    }
                }),
                err =>
                {
                    string errmsg = LDCommon.Properties.Resources.GIDS_ERROR_READING_CAL_INFO_FROM_METER;
                    LogFile.WriteLog(errmsg);
                    MsgBox.Show(
                        errmsg,
                        LDCommon.Properties.Resources.GIDS_INFO,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            );
        }

        /// <summary>
        /// Re-reads only the preamp system sensitivity and stores it in both CalSettings and
        /// CalSettingsCache, so SendCalSettingsToMeter's equality check does not treat it as a
        /// pending change. A failure is only logged; no box is shown.
        /// </summary>
        public void GetSysSensitivityFromMeter()
        {
            string cmd = string.Format("/sdk?func=getCalSettings");

            meterModel.GetJSONAsync(
                cmd,
                "Success",
                (jsonObj) => {
                    var val = (float)jsonObj["CalSettings"]["preamp"]["sensitivity"];
                    CalSettings.SystemSensitivity = val;
                    CalSettingsCache.SystemSensitivity = val;
                },
                (err, msg) => {
                    msg = "Failed to read System Sensitivity from the meter.\n\n" + msg;
                    LogFile.WriteLog(msg);
                }
            );
        }

        /// <summary>
        /// Writes each calibrator's description, level and frequency at its list index, then the
        /// selected mic name, nominal sensitivity and self noise at the PreampID index. On
        /// WriteSuccess the cache field is updated and on WriteFailed the overall result fails; any
        /// other result changes neither. Writing continues after a failure, and one box reports all
        /// failures. The cache's calibrator list needs at least as many entries as CalSettings',
        /// because both are indexed together.
        /// </summary>
        public void SendCalSettingsToMeter()
        {
            bool overallResult = true;
            WrtCalResult result;
            int index;

            // send all calibrator name, level and frequency updates to the meter
            for (index = 0; index < CalSettings.CalibratorList.Count; index++)
            {
                // The calibrator's position in the list is passed as the index, so the list order
                // decides which slot each write targets.
                result = SendPropertyToMeter(CalSettings.CalibratorList[index].Description,
                    CalSettingsCache.CalibratorList[index].Description, 0x43425330, "string", index);

                if (result == WrtCalResult.WriteSuccess)
                {
                    CalSettingsCache.CalibratorList[index].Description = CalSettings.CalibratorList[index].Description;
                }
                else if (result == WrtCalResult.WriteFailed)
                {
                    overallResult = false;
                }

                result = SendPropertyToMeter(CalSettings.CalibratorList[index].Level,
                    CalSettingsCache.CalibratorList[index].Level, 0x43423030, "float", index);

                if (result == WrtCalResult.WriteSuccess)
                {
                    CalSettingsCache.CalibratorList[index].Level = CalSettings.CalibratorList[index].Level;
                }
                else if (result == WrtCalResult.WriteFailed)
                {
                    overallResult = false;
                }

                result = SendPropertyToMeter(CalSettings.CalibratorList[index].Frequency,
                    CalSettingsCache.CalibratorList[index].Frequency, 0x43424630, "float", index);

                if (result == WrtCalResult.WriteSuccess)
                {
                    CalSettingsCache.CalibratorList[index].Frequency = CalSettings.CalibratorList[index].Frequency;
                }
                else if (result == WrtCalResult.WriteFailed)
                {
                    overallResult = false;
                }
            }
            result = SendPropertyToMeter(CalSettings.SelectedMicName, CalSettingsCache.SelectedMicName, 0x534D494E, "string", CalSettings.PreampID);

            if (result == WrtCalResult.WriteSuccess)
            {
                // update the cache now that we have successfully sent the update
                CalSettingsCache.SelectedMicName = CalSettings.SelectedMicName;
            }
            else if (result == WrtCalResult.WriteFailed)
            {
                overallResult = false;
            }

            // Preamp nominal sensitivity setting
            result = SendPropertyToMeter(CalSettings.NominalSensitivity, CalSettingsCache.NominalSensitivity, 0x534D5331, "float", CalSettings.PreampID);

            if (result == WrtCalResult.WriteSuccess)
            {
                // update the cache now that we have successfully sent the update
                CalSettingsCache.NominalSensitivity = CalSettings.NominalSensitivity;
            }
            else if (result == WrtCalResult.WriteFailed)
            {
                overallResult = false;
            }

            // Preamp self noise setting
            result = SendPropertyToMeter(CalSettings.SelfNoise, CalSettingsCache.SelfNoise, 0x534D4E46, "float", CalSettings.PreampID);

            if (result == WrtCalResult.WriteSuccess)
            {
                // update the cache now that we have successfully sent the update
                CalSettingsCache.SelfNoise = CalSettings.SelfNoise;
            }
            else if (result == WrtCalResult.WriteFailed)
            {
                overallResult = false;
            }

            // Compute system sensitivity
            if (CalSettings.SystemSensitivity != CalSettingsCache.SystemSensitivity)
            {
                result = SendPropertyToMeter(1000.0f / CalSettings.SystemSensitivity, null, 0x43413033, "float", CalSettings.PreampID);
                if (result == WrtCalResult.WriteSuccess)
                {
                    // update the cache now that we have successfully sent the update
                    CalSettingsCache.SystemSensitivity = CalSettings.SystemSensitivity;
                }
                else if (result == WrtCalResult.WriteFailed)
                {
                    overallResult = false;
                }
            }

            // One message covers any number of failed writes and does not say which field failed.
            if (!overallResult)
            {
                var msg = LDCommon.Properties.Resources.GIDS_CAL_SETTINGS_FAILED_TO_WRITE;
                LogFile.WriteLog(msg);
                MsgBox.Show(
                    msg,
                    "Error!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

        }

        #endregion

        #region CERTIFICATION_SETTINGS

        /// <summary>
        /// Writes the certification interval and reminder as int properties at index 0, with no
        /// cached values. The second write is attempted even if the first fails, and one error box
        /// reports any WriteFailed result.
        /// </summary>
        public void SendCalCertInfoToMeter(int interval, int reminder)
        {
            bool overallResult = true;

            switch (SendPropertyToMeter(interval, null, 0x43543031, "int", 0))
            {
                case WrtCalResult.WriteSuccess:
                    break;
                case WrtCalResult.WriteFailed:
                    overallResult = false;
                    break;
            }

            switch (SendPropertyToMeter(reminder, null, 0x43543032, "int", 0))
            {
                case WrtCalResult.WriteSuccess:
                    break;
                case WrtCalResult.WriteFailed:
                    overallResult = false;
                    break;
            }

            if (!overallResult)
            {
                var msg = LDCommon.Properties.Resources.GIDS_CERT_SETTINGS_FAILED_TO_WRITE;
                LogFile.WriteLog(msg);
                MsgBox.Show(
                    msg,
                    "Error!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

        }

        /// <summary>
        /// This function asynchronously retreives cert settings from the meter.
        /// The calling function is responsible for handling a null or valid value
        /// for the cert settings.
        /// </summary>
        /// <returns></returns>
        public void GetCertSettingsFromMeter(Action<CalCertModel> done)
        {
            string cmd = string.Format("/sdk?func=getCertSettings");

            meterModel.GetJSONAsync(
                cmd,
                "Success",
                (jsonObj) => {
                    var certTxt = String.Empty;
                    long rawValue;
                    var interval = 0;
                    var reminder = 0;
                    long xepoch = 0;

                    // A missing or malformed field ends parsing at that point and the catch keeps
                    // what was read so far. done is still called, so for example a readable
                    // interval with a missing reminder yields reminder 0 and empty date text.
                    try
                    {
                        rawValue = (long)jsonObj["CertSettings"]["interval"];
                        // An interval outside the int range becomes 0 instead of wrapping.
                        interval = rawValue > Int32.MaxValue || rawValue < Int32.MinValue ? 0 : (int)rawValue;
                        rawValue = (int)jsonObj["CertSettings"]["reminder"];
                        reminder = rawValue > Int32.MaxValue || rawValue < Int32.MinValue ? 0 : (int)rawValue;
                        // xtime counts seconds from SlmConstants.Epoch. A value of 0 shows the
                        // resource text for no certification date instead of a date.
                        xepoch = (long)jsonObj["CertSettings"]["xtime"];
                        DateTime dtEpoch = LDCommon.Core.SlmConstants.Epoch;
                        DateTime dt = dtEpoch.AddSeconds(xepoch);

                        if (xepoch == 0)
                        {
                            certTxt = LDCommon.Properties.Resources.GIDS_NO_LAST_CERT_DATE;
                        }
                        else
                        {
                            // Formats the date as a four-digit year, the invariant-culture
                            // abbreviated month name and a two-digit day, separated by dashes.
                            certTxt = dt.ToString("yyyy\'-\'MMM\'-\'dd", CultureInfo.InvariantCulture);
                        }
                    }
                    catch { }

                    done(new CalCertModel(interval, reminder, certTxt));

                },
                (err, msg) => {
                    // On failure done is not called, so the caller receives no model at all.
                    msg = "Failed to get Certification settings.\n\n" + msg;
                    LogFile.WriteLog(msg);
                }
            );
        }

        #endregion

        #region LOCK_SETTINGS

        /// <summary>
        /// This function asynchronously retreives lock settings from the meter.
        /// The calling function is responsible for handling a null or valid value
        /// for the lock settings.
        /// </summary>
        /// <returns></returns>
        public void GetLockSettingsFromMeter(Action<LockModel> done)
        {
            // getLockSettings is sent only from clearCache's success callback, so the lock read
            // always follows the cache clear. If clearCache fails, the read is never made and done
            // is not called.
            string cmd = string.Format("/sdk?func=clearCache");

            meterModel.GetJSONAsync(
                cmd,
                "Success",
                (jsonObj) => {

                    cmd = string.Format("/sdk?func=getLockSettings");

                    meterModel.GetJSONAsync(
                        cmd,
                        "Success",
                        (jsonObj2) => {
                            int lockModeValue = (int)jsonObj2["LockSettings"]["lockMode"];
                            int unlockCode = (int)jsonObj2["LockSettings"]["lockCode"];
                            bool calWhenLocked = (bool)jsonObj2["LockSettings"]["calWhenLocked"];
                            
                            // The meter's number is cast directly to LockMode and stored in the
                            // lockMode field before done receives the model.
                            lockMode = (LDCommon.Legacy.LockMode)lockModeValue;
                            done(new LockModel(lockMode, unlockCode, calWhenLocked));
                        },
                        (err, msg) => {
                            msg = "Failed to get Lock settings.\n\n" + msg;
                            LogFile.WriteLog(msg);
                        }
                    );

                },
                (err, msg) => {
                    msg = "Failed to reset the cache.\n\n" + msg;
                    LogFile.WriteLog(msg);
                }
            );
        }

        /// <summary>
        /// This function sends the lock settings to the meter
        /// A trigger command is issued if needed
        /// </summary>
        /// <param name="lockMode"></param>
        /// <param name="unlockCode"></param>
        /// <param name="calWhenLocked"></param>

        public void SendLockSettingsToMeter(LDCommon.Legacy.LockMode lockMode, int unlockCode, bool calWhenLocked)
        {
            bool overallResult = true;
            WrtCalResult result;
            JObject jsonObj = null;

            // Lock mode, unlock code and cal-when-locked (sent as 1 or 0) are written in that
            // order at index 0. Each write is attempted whatever the earlier results were.
            result = SendPropertyToMeter((int)lockMode, null, 0x4C4B3031, "int", 0);
            switch (result)
            {
                case WrtCalResult.WriteSuccess:
                    break;
                case WrtCalResult.WriteFailed:
                    overallResult = false;
                    break;
            }

            result = SendPropertyToMeter(unlockCode, null, 0x4C4B3034, "int", 0);
            switch (result)
            {
                case WrtCalResult.WriteSuccess:
                    break;
                case WrtCalResult.WriteFailed:
                    overallResult = false;
                    break;
            }

            result = SendPropertyToMeter(calWhenLocked? 1: 0, null, 0x4C4B3032, "int", 0);
            switch (result)
            {
                case WrtCalResult.WriteSuccess:
                    break;
                case WrtCalResult.WriteFailed:
                    overallResult = false;
                    break;
            }

            // LATCHSETTINGS is posted after the three writes even when one of them failed. A reply
            // without "Success" also counts as a failure, and the reply object is not otherwise
            // used.
            if( !meterModel.PostCommandToHLD("/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true", "Success", out jsonObj ))
            {
                overallResult = false;
            }

            if (!overallResult)
            {
                var msg = LDCommon.Properties.Resources.GIDS_LOCK_SETTINGS_FAILED_TO_WRITE;
                LogFile.WriteLog(msg);
                MsgBox.Show(
                    msg,
                    "Error!",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        #endregion

        #region DATE_TIME
        /// <summary>
        /// This function asynchronously retreives meter clock from the meter.
        /// The calling function is responsible for handling a null or valid date and time.
        /// </summary>
        /// <returns></returns>
        public void GetDateTimeFromMeter(Action<DateTime> done)
        {
            JObject pResponse = null;
            // meterTime starts at SlmConstants.Epoch and keeps that value when the reply is
            // missing or rejected, so done then receives Epoch.
            var meterTime = LDCommon.Core.SlmConstants.Epoch;
            UInt32 tv_sec = 0;
            UInt32 tv_usec = 0;
            long  startTicks = 0;
            long endTicks = 0;
            var cmd = string.Format("/sdk?func=getMinStatus");

            // The synchronous post is timed in Stopwatch ticks. Each positive duration is added
            // under _timeLock to CommandSum and CommandCount, and CommandAverage is recomputed as
            // their integer quotient. SendDateTimeToMeter and GetTimeInSecondsAndMicroSeconds read
            // the same average.
            startTicks = Stopwatch.GetTimestamp();
            meterModel.PostCommandToHLD(cmd, "Success", out pResponse);
            endTicks = Stopwatch.GetTimestamp();
            if ((endTicks - startTicks) > 0)
            {
                lock (_timeLock)
                {
                    CommandCount++;
                    CommandSum += (UInt64)(endTicks - startTicks);
                    CommandAverage = CommandSum / CommandCount;
                }
            }

            // tv_sec and tv_usec must both be present and parse as unsigned integers, and tv_sec
            // must exceed 946684800. The nested check then rejects tv_sec from 1483203600 through
            // 1483228800 inclusive. Any rejected reply leaves meterTime at Epoch.
            if ((pResponse != null && pResponse["Status"] != null && pResponse["Status"]["tv_sec"] != null && pResponse["Status"]["tv_usec"] != null) ?
                   UInt32.TryParse(pResponse["Status"]["tv_sec"].ToString(), out tv_sec)
                && UInt32.TryParse(pResponse["Status"]["tv_usec"].ToString(), out tv_usec)
                && tv_sec > 946684800
                : false)
                if ((tv_sec < 1483203600) || (tv_sec > 1483228800)) // Jan 1, 2017+
            {
                meterTime = LDCommon.Core.SlmConstants.Epoch.AddSeconds(tv_sec);
                // Adds the reply's sub-second part to half the average post time, counted as
                // CommandAverage / 10000 / 2. For example, tv_usec 250000 with CommandAverage
                // 400000 gives 250 + 20 = 270 ms. When tv_usec is 0 the latency term is skipped as
                // well.
                int milliseconds = (tv_usec > 0) ? (int)(tv_usec / 1000) + (int)(CommandAverage / 10000 / 2) : 0;
                TimeSpan ts = new TimeSpan(0, 0, 0, 0, milliseconds);
                meterTime = meterTime + ts;
            }

            done(meterTime);
        }


        /// <summary>
        /// Send date and time to Meter
        /// </summary>
        /// <param name="dateTime"></param>
        public void SendDateTimeToMeter(DateTime? dateTime)
        {
            JObject pResponse = null;
            bool dtResult = false;
            UInt32 sec = 0;
            UInt32 usec = 0;
            long startTicks = 0;
            long endTicks = 0;
            TimeSpan ts = DateTime.Now - LDCommon.Core.SlmConstants.Epoch;

            var cmd = "/sdk?func=setProperty";

            // With no time given, the clock is set from the host. An 831C with a stable delta gets
            // a type-3 write of DeltaAverage in milliseconds. Any other meter gets the host's
            // current time, expressed in the meter's own zone, as a type-8 seconds,microseconds
            // value.
            if (!dateTime.HasValue)
            {
                
                var dtAvgAsMs = TimeSpan.FromTicks(DeltaAverage).TotalMilliseconds;
                // The delta counts as stable when DeltaAverage is under 30 × MilliPerSecond ×
                // SecondsPerMinute milliseconds and DeltaCount is above MinStableDeltaCount.
                var hasStableDelta = (dtAvgAsMs < (30 * LDCommon.Core.SlmConstants.MilliPerSecond * LDCommon.Core.SlmConstants.SecondsPerMinute)
                    && DeltaCount > MinStableDeltaCount);

                if (meterModel.Is831C() && hasStableDelta)
                {
                    // The invariant culture keeps the decimal point in the fractional millisecond
                    // value from being localized.
                    cmd += String.Format(CultureInfo.InvariantCulture, "&tagid={0}&type={1}&index={2}&value={3}", 0x44543033, 3, 0, dtAvgAsMs);
                }
                else
                {
                    string pTimezone = "";
                    int tzOffsetHrs = -6;
                    int tzOffsetMin = 0;
                    // pTimezone and the offsets are passed by reference, so GetMeterZoneInfo can
                    // replace these starting values.
                    GetMeterZoneInfo(ref pTimezone, ref tzOffsetHrs, ref tzOffsetMin);

                    // Host local time is placed in the system default tz zone leniently, so
                    // skipped or repeated local times still resolve. It is then re-expressed in
                    // the zone named by pTimezone; GetZoneOrNull returns null for an id the
                    // provider does not know.
                    var lDateTime = LocalDateTime.FromDateTime(System.DateTime.Now);
                    DateTimeZone tz = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                    ZonedDateTime currentDT = lDateTime.InZoneLeniently(tz);
                    DateTimeZone tz2 = DateTimeZoneProviders.Tzdb.GetZoneOrNull(pTimezone);
                    ZonedDateTime zonedTime = currentDT.WithZone(tz2);

                    // The zone's local wall-clock reading, not UTC, is what gets counted from
                    // Epoch.
                    GetTimeInSecondsAndMicroSeconds(zonedTime, out sec, out usec);
                    cmd += String.Format("&tagid={0}&type={1}&index={2}&value={3},{4}", 0x44543032, 8, 0, sec, usec);
                }
            }
            else
            {
                // An explicit time is measured from Epoch exactly as given, with no zone
                // conversion.
                ts = dateTime.Value - LDCommon.Core.SlmConstants.Epoch;
                GetTimeInSecondsAndMicroSeconds(ts, out sec, out usec);
                cmd += String.Format("&tagid={0}&type={1}&index={2}&value={3},{4}", 0x44543032, 8, 0, sec, usec);
            }

            // The set command is timed the same way as the read in GetDateTimeFromMeter and feeds
            // the same average.
            startTicks = Stopwatch.GetTimestamp();
            dtResult = meterModel.PostCommandToHLD(cmd, "Success", out pResponse);
            endTicks = Stopwatch.GetTimestamp();
            // ResetDelta runs after every post, whether or not the write succeeded.
            ResetDelta();
            if ((endTicks - startTicks) > 0)
            {
                lock (_timeLock)
                {
                    CommandCount++;
                    CommandSum += (UInt64)(endTicks - startTicks);
                    CommandAverage = CommandSum / CommandCount;
                }
            }
            // A failed write is only logged; no box is shown.
            if (!dtResult)
            {
                LogFile.WriteLog("Date and time were not successfully written to the meter.");
            }

        }

        /// <summary>
        /// Splits a span from Epoch into whole seconds and microseconds. Half the average post time
        /// is added to the millisecond part before scaling by 1000, and then full seconds are
        /// carried. For example, 125.750 s with CommandAverage 8000000 gives 750 + 400 = 1150 ms,
        /// or 1150000 µs; with MicroPerSecond at 1000000 this carries to 126 s and 150000 µs.
        /// Sub-millisecond precision in ts is dropped.
        /// </summary>
        void GetTimeInSecondsAndMicroSeconds(TimeSpan ts, out UInt32 secs, out UInt32 usecs)
        {

            secs = (UInt32)(ts.TotalSeconds);
            usecs = ((UInt32)ts.Milliseconds + (UInt32)(CommandAverage / 10000 / 2)) * 1000;
            while (usecs > LDCommon.Core.SlmConstants.MicroPerSecond)
            {
                secs = secs + 1;
                usecs = usecs - LDCommon.Core.SlmConstants.MicroPerSecond;
            }
        }

        /// <summary>
        /// Converts the zoned time to an unspecified DateTime holding its local wall-clock reading,
        /// so the seconds count that zone's local time from Epoch rather than UTC.
        /// </summary>
        void GetTimeInSecondsAndMicroSeconds(ZonedDateTime zdt, out UInt32 secs, out UInt32 usecs)
        {

            TimeSpan ltimespan = zdt.ToDateTimeUnspecified() - LDCommon.Core.SlmConstants.Epoch;
            GetTimeInSecondsAndMicroSeconds(ltimespan, out secs, out usecs);
        }
        #endregion

    }
}
