/*
 * Calibration, clock and time-zone sync, and instrument-mode changes for a connected meter.
 * CalibrateMeter drives the meter's front panel through key commands and reads screen captures to
 * decide each next step. It polls the calibration status, then blocks on manualResetEvent until
 * CalResponseReceived stores the user's button choice and signals. A locked meter is unlocked for
 * the run and relocked afterwards. A running average of PC-to-meter clock offsets is kept under
 * _timeLock; GetPcAndMeterClockDelta uses it to decide whether to offer a time sync, and a
 * time-zone change resets it. Every command that changes the meter's time first asks the user to
 * stop a running meter.
 */
using NodaTime;
using NodaTime.TimeZones;
using Syncfusion.Windows.Tools.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.Views;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.LDOgg;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Exception = System.Exception;
using System.Windows.Media.Animation;
using SpreadsheetGear;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    using Properties = BrireTo.SelmeVex.LDCommon.Properties;

    public partial class MeterViewModel : BaseViewModel
    {
        /// <summary>
        /// Keeps a running average of clock offsets in ticks and drops outliers. The first sample
        /// is always taken. After that, a sample counts only if its absolute size is under five
        /// times the current average. Example: with an average of 1000 ticks, a 4000-tick sample is
        /// added and a 6000-tick sample is ignored.
        /// </summary>
        private void UpdateDelta(TimeSpan deltaCurrent)
        {
            // Uses the same lock as ResetDelta and the command timing in SetMeterTimeZone, so
            // count, sum and average always change together.
            lock (_timeLock)
            {
                if (DeltaCount == 0 || Math.Abs(deltaCurrent.Ticks) < (DeltaAverage * 5))
                {
                    DeltaCount++;
                    DeltaSum += deltaCurrent.Ticks;
                    DeltaAverage = DeltaSum / DeltaCount;
                }
            }
        }

        /// <summary>
        /// Zeroing DeltaCount makes the next UpdateDelta call accept its sample without the outlier
        /// test, which starts a new average.
        /// </summary>
        private void ResetDelta()
        {
            lock (_timeLock)
            {
                DeltaCount = 0;
                DeltaSum = 0;
                DeltaAverage = 0;
            }
        }

        /// <summary>
        /// Sends one property to the meter only when its value differs from the cached one. The
        /// result is NotWritten when the values are equal, and otherwise WriteSuccess or
        /// WriteFailed depending on the post.
        /// </summary>
        private WrtCalResult SendPropertyToMeter(dynamic item, dynamic cachedItem, int tag, string dataType, int index)
        {
            JObject rspJSON = null;
            string url;
            var wrtCalResult = WrtCalResult.NotWritten;
            // Both operands are dynamic, so the != operator is chosen at run time from the actual
            // types of the two values.
            if (item != cachedItem)
            {
                // InvariantCulture keeps numbers in a fixed format in the query string, so a value
                // of 1.5 is always written with a period whatever the PC's regional settings.
                url = string.Format(CultureInfo.InvariantCulture,
                    "/sdk?func=setProperty&tagid={0}&value={1}&type={2}&index={3}", tag, item, dataType, index);
                // PostCommandToHLD reports success through its return value, with "Success" passed
                // as the expected response key. The parsed response in rspJSON is not looked at
                // here.
                if (!meterModel.PostCommandToHLD(url, "Success", out rspJSON))
                {
                    wrtCalResult = WrtCalResult.WriteFailed;
                }
                else
                {
                    wrtCalResult = WrtCalResult.WriteSuccess;
                }
            }
            return wrtCalResult;
        }

        /// <summary>
        /// Copies the chosen microphone's nominal sensitivity, self noise and name into
        /// CalSettings. An index outside the list, such as -1 for no selection, changes nothing.
        /// </summary>
        public void MicSelectionChanged(int selected)
        {
            if (selected < CalSettings.MicrophonesList.Count && selected >= 0)
            {
                CalSettings.NominalSensitivity = CalSettings.MicrophonesList[selected].NomSensitivity;
                CalSettings.SelfNoise = CalSettings.MicrophonesList[selected].SelfNoise;
                CalSettings.SelectedMicName = CalSettings.MicrophonesList[selected].Name;
                MessagePump.SleepWithPump(200);
            }
        }

        /// <summary>
        /// A generic procedure for triggering the calibration of a meter.
        /// </summary>
        /// <param name="calCheck">Runs calcCheck instead of calibrate</param>
        public void CalibrateMeter(bool calCheck = false)
        {
            // save becomes true only when the user accepts the results; it later triggers a
            // re-read of the system sensitivity.
            bool save = false;
            // meterLocked and lockSettings are filled inside the lock-settings callback so the
            // original lock can be put back at the end of the method.
            bool meterLocked = false;
            bool sendCalSettings = true;
            ImageCrop crop = new ImageCrop();
            LockModel lockSettings = null;

            // Calibrating is set before the target-capture check and is cleared on the last line
            // of the method.
            Calibrating = true;

            // When calibrating against a target, it just takes pictures and comes out.
            if (ImageCrop.CapturingTargets)
            {
                // Target-capture mode only takes cropped screen images and returns without
                // touching the meter state or the buttons.
                ImageCrop.CaptureCroppedTargets(IpAddress, Port);
                return;
            }

            // Clears any earlier answer, so the Cancel check in the polling loop and the later
            // Yes/No checks only see responses given during this run.
            calibratorResponse = MessageBoxResult.None;

            if (meterOperationState == StateButtons.Run)
            {
                // A running meter must be stopped first. If the user declines, sendCalSettings
                // stays false and the whole calibration block is skipped.
                if (MsgBox.Show(Properties.Resources.GIDS_STOP_BEFORE_CALIBRATION, Properties.Resources.GIDS_STOP,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    MeterStopCommand();
                }
                else
                {
                    sendCalSettings = false;
                }
            }

            if (sendCalSettings)
            {
                // If the meter reports any lock mode other than Unlocked, it is unlocked with its
                // own unlock code and CalWhenLocked value, and the settings are kept for
                // relocking.
                GetLockSettingsFromMeter(delegate (LockModel settings)
                {
                    if (settings.LockingMode != LockMode.Unlocked)
                    {
                        meterLocked = true;
                        lockSettings = settings;
                        SendLockSettingsToMeter(LockMode.Unlocked, settings.UnlockCode, settings.CalWhenLocked);
                    }
                });

                // The finally block below restores the buttons and the Stop state however the
                // calibration ends, including the "CancelCalibration" exception.
                try
                {
                    // All calibration controls are disabled and the state is set to Calibrating
                    // before the messenger tells the Ops buttons to update.
                    CalSettings.EnableEditCalSettingsButton = false;
                    CalSettings.EnableCalibrateButton = false;
                    CalSettings.EnableCalCheckButton = false;
                    ScreengrabberZoomButtonEnabled = false;
                    meterOperationState = StateButtons.Calibrating;
                    App.Messenger.NotifyColleagues("Update state of Ops buttons", "");
                    // A calibration check uses the meter's current settings, so the edited cal
                    // settings are sent only for a full calibration.
                    if (!calCheck)
                    {
                        SendCalSettingsToMeter();
                    }
                    // Calibration continues only while the meter data view is active; otherwise
                    // the wrong-view warning below is shown.
                    if (MeterDataViewActive)
                    {
                        MessagePump.SleepWithPump(1000);
                        if (MsgBox.Show(Properties.Resources.GIDS_CALIBRATE_DATAVIEW +
                            Environment.NewLine + Environment.NewLine +
                            Properties.Resources.GIDS_CALIBRATE_DATAVIEW_PROCEED,
                        Properties.Resources.GIDS_INFO,
                            MessageBoxButton.YesNo, MessageBoxImage.Information,
                            MessageBoxResult.Yes, WindowStyle.SingleBorderWindow) == MessageBoxResult.Yes)
                        {
                            // This key sequence moves the meter from its current screen into the
                            // calibration menu; each pause gives the display time to update before
                            // the next key or capture.
                            MeterToolsCommand();
                            MeterRightButtonCommand();
                            MeterEnterCommand();
                            MessagePump.SleepWithPump(200);
                            MeterEnterCommand();
                            MessagePump.SleepWithPump(200);
                            // An extra Enter is sent when the capture is recognised as
                            // ImageCrop.ID.LDLogo, so that the next check can find the calibrate
                            // tab.
                            if (crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie)) == 
                                ImageCrop.ID.LDLogo)
                            {
                                MeterEnterCommand();
                                MessagePump.SleepWithPump(200);
                            }
                            // The run goes on only if the capture is recognised as the calibrate
                            // tab; any other screen leads to the recovery warning in the else
                            // branch.
                            if (crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie)) == ImageCrop.ID.CalibrateTab)
                            {
                                // For a full calibration, Enter starts it. A second Enter is sent
                                // when the meter shows the StopRequired screen.
                                if (!calCheck)
                                {
                                    MeterEnterCommand();
                                    MessagePump.SleepWithPump(200);
                                    if (crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie)) == ImageCrop.ID.StopRequired)
                                    {
                                        MeterEnterCommand();
                                        MessagePump.SleepWithPump(200);
                                    }
                                }
                                else
                                {
                                    // For a calibration check, four right softkeys followed by
                                    // Enter select and start the check.
                                    MeterRightSoftkeyCommand();
                                    MeterRightSoftkeyCommand();
                                    MeterRightSoftkeyCommand();
                                    MeterRightSoftkeyCommand();
                                    MeterEnterCommand();
                                }
                                // While the meter works, only the Cancel button is shown; pressing
                                // it sets calibratorResponse to Cancel through
                                // CalResponseReceived.
                                IsCalibratingWithScreengrabber = true;
                                ActivateCancelButton();
                                MessagePump.SleepWithPump(1000);

                                // Polls getCalStatus up to 180 times with a 500 pause after each
                                // unfinished poll, which adds about 90 seconds of pauses plus the
                                // request times. A Status of 0 ends the loop. A failed post or any
                                // other status keeps it polling. A Cancel response stops it at the
                                // next check.
                                bool keepPolling = true;
                                JObject rspJSON;
                                int calTimeout = 180;
                                while (keepPolling && calTimeout > 0 && calibratorResponse != MessageBoxResult.Cancel)
                                {
                                    if (meterModel.PostCommandToHLD("/sdk?func=getCalStatus", "Status", out rspJSON))
                                    {
                                        if ((int)rspJSON["Status"] == 0)
                                        {
                                            keepPolling = false;
                                        }
                                    }
                                    if (keepPolling)
                                    {
                                        MessagePump.SleepWithPump(500);
                                    }
                                    calTimeout--;
                                }

                                // After a cancel, Enter confirms the abort on the meter and two
                                // middle softkeys bring it back, as the inline comments describe.
                                if (calibratorResponse == MessageBoxResult.Cancel)
                                {
                                    MeterEnterCommand(); // confirm Abort
                                    MeterMiddleSoftkeyCommand(); // meter main
                                    MeterMiddleSoftkeyCommand(); // meter run
                                }
                                else
                                {
                                    // calTimeout is above zero only when the loop stopped because
                                    // the status reached 0 while iterations were still left.
                                    if (calTimeout > 0)
                                    {
                                        // A Save Results screen gives the user Yes/No, and a Cal
                                        // Failed screen gives OK. The dialog text matches the
                                        // screen that was found.
                                        if (crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie)) == ImageCrop.ID.SaveResults)
                                        {
                                            ActivateYesNoButtons();
                                            CalibrateDlgText = Properties.Resources.GIDS_SAVE_RESULTS;
                                        }
                                        else if (crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie)) == ImageCrop.ID.CalFailed)
                                        {
                                            ActivateOkayButton();
                                            CalibrateDlgText = Properties.Resources.GIDS_CALIBRATION_FAILED;
                                        }
                                        // CalResponseReceived stores calibratorResponse before it
                                        // calls Set, so the value read after WaitOne is the button
                                        // that released the wait.
                                        manualResetEvent.Reset(); // This allows the thread to wait until someone calls set
                                        manualResetEvent.WaitOne(); // This is where the thread will pause and wait on new calibrator response
                                        HideCalButtons();
                                        // Yes sends Enter to save and then checks the screen
                                        // again. If Save Results is still shown, the meter wants a
                                        // second confirmation, which is passed to the user as
                                        // "save anyway".
                                        if (calibratorResponse == MessageBoxResult.Yes)
                                        {
                                            // Save results
                                            calibratorResponse = MessageBoxResult.None;
                                            MeterEnterCommand();
                                            MessagePump.SleepWithPump(600);
                                            ImageCrop.ID currWindow = crop.CheckMeterDisplay(ImageCrop.GetSGImage(IpAddress, Port, meterModel.SessionCookie));
                                            if (currWindow == ImageCrop.ID.SaveResults)
                                            {
                                                CalibrateDlgText = Properties.Resources.GIDS_CALIBRATE_SAVE_ANYWAY;
                                                ActivateYesNoButtons();
                                                manualResetEvent.Reset(); // This allows the thread to wait until someone calls set
                                                manualResetEvent.WaitOne(); // This is where the thread will pause and wait on new calibrator response
                                                if (calibratorResponse == MessageBoxResult.Yes)
                                                {
                                                    // save is set only on this second Yes. On No, right
                                                    // and Enter discard the results; any other answer
                                                    // sends no keys at this point.
                                                    save = true;
                                                    MeterEnterCommand();
                                                }
                                                else if (calibratorResponse == MessageBoxResult.No) // Discard results
                                                {
                                                    MeterRightButtonCommand();
                                                    MeterEnterCommand();
                                                }
                                            }
                                            else
                                            {
                                                // The screen moved past Save Results after the first
                                                // Enter, so the results count as saved.
                                                save = true;
                                            }
                                        }
                                        else if (calibratorResponse == MessageBoxResult.No) // Discard results
                                        {
                                            // Right then Enter picks the discard option on the
                                            // meter's save prompt.
                                            MeterRightButtonCommand();
                                            MeterEnterCommand();
                                        }
                                        else // to get out of the values screen if failed cal
                                        {
                                            // Any other answer, such as OK after a failed
                                            // calibration, sends a single Enter to leave the
                                            // values screen.
                                            MeterEnterCommand();
                                        }
                                        // Two middle softkeys return the meter to its main and run
                                        // screens, the same as the cancel path.
                                        MeterMiddleSoftkeyCommand();
                                        MeterMiddleSoftkeyCommand();
                                        if (save)
                                        {
                                            // The system sensitivity is read back only when
                                            // results were saved, because only then can it have
                                            // changed.
                                            GetSysSensitivityFromMeter();
                                        }
                                    }

                                    // Update cal history log
                                    if (!meterModel.IsHVM())
                                    {
                                        UpdateCalHistoryLog(meterModel);
                                    }
                                }
                            }
                            else
                            {
                                MsgBox.Show(Properties.Resources.GIDS_CALIBRATE_DATAVIEW +
                                    Environment.NewLine + Environment.NewLine +
                                    Properties.Resources.GIDS_CALIBRATE_DATAVIEW_RECOVER,
                                    Properties.Resources.GIDS_WARNING,
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                            }
                        }
                    }
                    else
                    {
                        MsgBox.Show(Properties.Resources.GIDS_CALIBRATE_DATAVIEW_WRONG_VIEW,
                            Properties.Resources.GIDS_WARNING, MessageBoxButton.OK,
                            MessageBoxImage.None);
                    }
                }
                catch (Exception e)
                {
                    // A "CancelCalibration" exception ends the run quietly; any other exception is
                    // logged with its message, and the finally block still runs.
                    if (e.Message != "CancelCalibration")  // control got to CancelCalibration button.
                    {
                        LogFile.WriteLog(String.Format("Error occurred during calibration: {0}", e.Message), e.Message);
                    }
                }
                finally
                {
                    // set back to initial state.
                    meterOperationState = StateButtons.Stop;
                    CalSettings.EnableEditCalSettingsButton = true;
                    CalSettings.EnableCalibrateButton = true;
                    // The cal check button is not simply re-enabled;
                    // EnableCalCheckButtonIfCorrectPreamp decides from previousPreamp.
                    EnableCalCheckButtonIfCorrectPreamp(previousPreamp);
                    ScreengrabberZoomButtonEnabled = true;
                    IsCalibratingWithScreengrabber = false;
                    HideCalButtons();
                }
            }

            // Relocking happens after the finally block, so the lock is restored even when
            // calibration threw, using the mode, code and CalWhenLocked value read at the start.
            if (meterLocked)
            {
                SendLockSettingsToMeter(lockSettings.LockingMode, lockSettings.UnlockCode, lockSettings.CalWhenLocked);
            }

            Calibrating = false;
        }

        /// <summary>
        /// Runs when the user presses a calibration dialog button. The result must be stored before
        /// Set, because Set releases the thread waiting in CalibrateMeter.
        /// </summary>
        private void CalResponseReceived(object sender, CalArgs e)
        {
            calibratorResponse = e.Result;
            manualResetEvent.Set();
        }

        /// <summary>
        /// Offers to set the meter clock when the PC and meter times differ by more than 8 seconds.
        /// It runs at most once per connection because of NaggedOnConnect, with limited retries.
        /// </summary>
        public void GetPcAndMeterClockDelta()
        {
            long delta = 0;

            if (!IsClosing && !UsingNtpGpsTimeSync && !NaggedOnConnect)
            {
                // If the system properties are not loaded yet, the check is posted again after a
                // growing delay: 1000 ms after the first try, then 2000, and so on up to 5000 on
                // the fifth.
                if (meterModel?.jSystemProperties == null && sysPropsRetryCount < 5)
                {
                    sysPropsRetryCount++;
                    Task.Run(async () =>
                    {
                        await Task.Delay(sysPropsRetryCount * 1000);
                        App.Messenger.NotifyColleagues("Get the time delta between PC and meter and prompt to adjust if necessary", "");
                    });
                    return;
                }
                // Once five retries have been scheduled, the next call sets NaggedOnConnect, so
                // the block below is skipped for this connection.
                if (sysPropsRetryCount >= 5)
                {
                    NaggedOnConnect = true;
                }
            }

            if (!IsClosing && !UsingNtpGpsTimeSync && !NaggedOnConnect)
            {
                // Set at once so that later messages do nothing; only the far-off retry below
                // clears it again.
                NaggedOnConnect = true;
                // With enough accepted samples, the averaged LastDelta is used and truncated to
                // whole seconds, so 12.7 s becomes 12.
                if (DeltaCount > MinStableDeltaCount)
                {
                    delta = Math.Abs(LastDelta.Ticks / TimeSpan.TicksPerSecond);
                }
                else
                {
                    // Without a stable average, the meter's local date/time is read and compared
                    // with the PC clock in the callback.
                    GetDateTimeFromMeter(delegate (DateTime dt)
                    {
                        DateTime pcTime = DateTime.Now;

                        // Convert meter local date/time to UTC.
                        string meterIanaZoneId = "";
                        int meterTzOffsetHrs = -6;
                        int meterTzOffsetMin = 0;
                        // The zone id and offsets are passed by ref and filled in by
                        // GetMeterZoneInfo.
                        GetMeterZoneInfo(ref meterIanaZoneId, ref meterTzOffsetHrs, ref meterTzOffsetMin);
                        LocalDateTime meterLDateTime = LocalDateTime.FromDateTime(dt);
                        DateTimeZone meterDateTimeZone = DateTimeZoneProviders.Tzdb.GetZoneOrNull(meterIanaZoneId);
                        // InZoneLeniently does not throw on DST transitions: a time that falls in
                        // a spring-forward gap is moved forward by the gap, and an ambiguous
                        // autumn time takes the earlier offset.
                        ZonedDateTime zdt = meterLDateTime.InZoneLeniently(meterDateTimeZone);

                        // The PC time is placed in the PC's own system zone. Both times are then
                        // turned into instants, so zone and DST differences cancel out. Example:
                        // meter 10:00 America/Chicago (UTC-6) and PC 11:00:05 America/New_York
                        // (UTC-5) both fall near 16:00 UTC, giving a delta of 5 seconds.
                        var ldt = LocalDateTime.FromDateTime(pcTime);
                        var tz = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                        var zdt2 = ldt.InZoneLeniently(tz);

                        var instant = zdt2.ToInstant();
                        var instant2 = zdt.ToInstant();

                        NodaTime.Duration sub = instant - instant2;
                        // Uses the absolute difference in whole seconds, so a meter that is ahead
                        // and one that is behind are treated the same.
                        delta = Math.Abs(sub.BclCompatibleTicks / TimeSpan.TicksPerSecond);
                    });

                }

                // 31,536,000 seconds is 365 days. A larger gap is checked again up to two times:
                // DeltaCheckCount values 0 and 1 repost the message, and the third time goes on to
                // the prompt.
                if (delta > 31536000)
                {
                    if (DeltaCheckCount++ < 2)
                    {
                        NaggedOnConnect = false;
                        App.Messenger.NotifyColleagues("Get the time delta between PC and meter and prompt to adjust if necessary", "");
                        return;
                    }
                }

                // Gaps of 8 seconds or less raise no prompt; a prompt resets the far-off retry
                // counter.
                if (delta > 8)
                {
                    DeltaCheckCount = 0;
                    string message = string.Empty;
                    string template = Core.Lang.Get("GIDS_SYNC_INST_TIME");
                    string timeUnit = Properties.Resources.GIDS_SECONDS;
                    double devider = 1;

                    // Picks the unit for the message. Assuming SECONDS_PER_MINUTE and
                    // MINUTES_PER_HOUR are 60: under 120 s is shown in seconds, under 3600 s in
                    // minutes, and anything else in hours. Example: 150 s shows as 2.5 minutes and
                    // 5400 s as 1.5 hours.
                    if (delta < 2 * Constants.SECONDS_PER_MINUTE)
                    {
                        devider = 1;
                        timeUnit = Properties.Resources.GIDS_SECONDS;
                    }
                    else if (delta < (Constants.MINUTES_PER_HOUR * Constants.SECONDS_PER_MINUTE))
                    {
                        devider = (double)Constants.SECONDS_PER_MINUTE;
                        timeUnit = Properties.Resources.GIDS_MINUTES;
                    }
                    else
                    {
                        devider = (double)(Constants.MINUTES_PER_HOUR * Constants.SECONDS_PER_MINUTE);
                        timeUnit = Properties.Resources.GIDS_HOURS;
                    }

                    // delta is divided as a double and rounded to one decimal place, using
                    // Math.Round's default round-half-to-even.
                    message = string.Format(template, Math.Round(delta / devider, 1), timeUnit);

                    // IsClosing is checked again because the application may have begun closing
                    // since the first check.
                    if (!IsClosing && MsgBox.Show(message,
                            Properties.Resources.GIDS_UPDATE_TIME, MessageBoxButton.YesNo,
                            MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        // While a file-list refresh is pending, the sync is not done now; only
                        // TimeSyncRequested is set.
                        if (RefreshFileListPending)
                        {
                            TimeSyncRequested = true;
                            return;
                        }
                        SetMeterTime(null);
                    }
                }
            }
        }

        public void SetMeterTimeZone()
        {
            // Applies the zone currently selected in SelectedWinZoneId.
            SetMeterTimeZone(SelectedWinZoneId);
        }

        /// <summary>
        /// Acts only on an 831C that is not closing, and only when the requested Windows zone
        /// differs from the meter's zone. If the meter is not stopped and the user declines to stop
        /// it, nothing is sent.
        /// </summary>
        public void SetMeterTimeZone(string winZoneId)
        {
            bool promptUser = false;
            // Cleared first, so it stays false whenever any guard skips the update.
            MeterTimeZoneChanged = false;

            if (!IsClosing && Is831C)
            {
                if (winZoneId != MeterWinZoneId)
                {
                    if (StateButtons.Stop != meterOperationState)
                    {
                        promptUser = true;
                        if (MsgBox.Show(Properties.Resources.GIDS_STOP_TO_SET_TIME,
                                        Properties.Resources.GIDS_STOP,
                                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        {
                            MeterStopCommand();
                            promptUser = false;
                        }
                    }
                    if (!promptUser)
                    {
                        string ianaId = WindowsToIanaZoneId(winZoneId);
                        string url = "/sdk?func=setProperties";
                        // The zone is sent as an IANA id inside a SysProperties JSON body; for
                        // example, "America/Chicago" becomes the value of TAG_TIME_ZONE.
                        string tzCmd = "{ \"SysProperties\": { \"TAG_TIME_ZONE\":  \"" + ianaId + "\"  } }";
                        JObject rsp = null;
                        // Stopwatch timestamps are in Stopwatch.Frequency units, not TimeSpan
                        // ticks, so CommandSum and CommandAverage are kept in those units.
                        long startTicks = Stopwatch.GetTimestamp();
                        bool status = meterModel.PostCommandToHLD(url, Encoding.UTF8.GetBytes(tzCmd), "Success", out rsp);
                        long endTicks = Stopwatch.GetTimestamp();
                        if (endTicks - startTicks > 0)
                        {
                            lock (_timeLock)
                            {
                                CommandCount++;
                                CommandSum += (ulong)(endTicks - startTicks);
                                CommandAverage = CommandSum / CommandCount;
                            }
                        }
                        // The property write is followed by a LATCHSETTINGS request.
                        url = string.Format(CultureInfo.InvariantCulture,
                            "/sdk?func=LATCHSETTINGS&data=1&marksettingschanged=true");
                        startTicks = Stopwatch.GetTimestamp();
                        status = meterModel.PostCommandToHLD(url, "Success", out rsp);
                        endTicks = Stopwatch.GetTimestamp();
                        if (endTicks - startTicks > 0)
                        {
                            lock (_timeLock)
                            {
                                CommandCount++;
                                CommandSum += (ulong)(endTicks - startTicks);
                                CommandAverage = CommandSum / CommandCount;
                            }
                        }
                        // status holds the latch request's result, because the first post's result
                        // was overwritten, so MeterTimeZoneChanged follows the latch step.
                        MeterTimeZoneChanged = status;
                        if (MeterTimeZoneChanged)
                        {
                            // Offsets measured before the zone change are dropped, so the next
                            // average starts fresh.
                            ResetDelta();
                            // The cached system properties get the new IANA id without another
                            // read from the meter.
                            meterModel.jSystemProperties["TAG_TIME_ZONE"] = WindowsToIanaZoneId(winZoneId);
                        }
                        else
                        {
                            LogFile.WriteLog("Error setting TimeZone on the meter.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the date/time only when the meter is stopped or the user agrees to stop it;
        /// declining leaves the meter clock unchanged.
        /// </summary>
        public void SetMeterTime(DateTime? dateTime)
        {
            bool pending = false;

            if (!IsClosing)
            {
                if (StateButtons.Stop != meterOperationState)
                {
                    pending = true;
                    if (MsgBox.Show(Properties.Resources.GIDS_STOP_TO_SET_TIME,
                        Properties.Resources.GIDS_STOP,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        MeterStopCommand();
                        pending = false;
                    }
                }
                if (!pending)
                {
                    SendDateTimeToMeter(dateTime);
                }
            }
        }

        /// <summary>
        /// Returns true only when both the mode write and the LATCHSETTINGS request succeed. A
        /// run-pending meter is refused with a warning, and nothing is sent unless ClickedReset
        /// returns true.
        /// </summary>
        public bool SetMeterMode(InstrumentMode mode)
        {
            bool success = false;
            JObject rsp = null;

            if (meterOperationState == StateButtons.RunPending)
            {
                MsgBox.Show(Properties.Resources.GIDS_CANT_CHANGE_MODE_WHILE_RUN_PENDING,
                    Properties.Resources.GIDS_WARNING,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else if (ClickedReset())
            {
                int tag = 1229795377;  // TAG_MODE_INSTRUMENT
                string url = string.Format(CultureInfo.InvariantCulture,
                        "/sdk?func=setProperty&tagid={0}&value={1}&type=int", tag, (int)mode); 
                if (meterModel.PostCommandToHLD(url, "Success", out rsp))
                {
                    success = true;
                    url = string.Format(CultureInfo.InvariantCulture,
                        "/sdk?func=LATCHSETTINGS&data=2&marksettingschanged=true");
                    // If the latch fails, the method reports failure and tries MeterResetCommand;
                    // the user is warned only when that reset also fails.
                    if (!meterModel.PostCommandToHLD(url, "Success", out rsp))
                    {
                        success = false;
                        if (!MeterResetCommand())
                        {
                            MsgBox.Show(Properties.Resources.GIDS_MODE_CHANGE_NOT_FINALIZED,
                                Properties.Resources.GIDS_MESSAGE,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                else
                {
                    MsgBox.Show(Properties.Resources.GIDS_MODE_CHANGE_CMD_FAILED,
                        Properties.Resources.GIDS_MESSAGE,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // After a successful change, the measurement and system property lists are both told
            // to refresh.
            if (success)
            {
                App.Messenger.NotifyColleagues("Meant to tell the file lists to refresh",
                PropsIndex.SlmMeasProps);

                App.Messenger.NotifyColleagues("Meant to tell the file lists to refresh",
                PropsIndex.SlmSysProps);

                MessagePump.SleepWithPump(200);
            }

            return success;
        }

        /// <summary>
        /// Create .meta file with the general information of the current session. When the .wav file is later saved,
        /// it will be saved by name as .meta.wav. This is so that we can start recording before we know the location
        /// and name of the file.
        /// </summary>
        /// <param name="metaFilePathName">Full path and filename of the .meta file.</param>
        private void CreateMetaFile(string metaFilePathName)
        {
            // Convert the meter info to JSON format.

            string payload = JsonConvert.SerializeObject(FileGeneralInfo);
            // File.WriteAllText replaces any existing file at this path and writes UTF-8 without a
            // byte order mark.
            File.WriteAllText(metaFilePathName, payload);
        }

        /// <summary>
        /// Each of these helpers sets all four calibration button flags, so the buttons an earlier
        /// helper showed never stay visible.
        /// </summary>
        private void ActivateCancelButton()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = true;
        }

        private void ActivateYesNoButtons()
        {
            CalibrateShowYesButton = true;
            CalibrateShowNoButton = true;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = false;
        }

        private void ActivateOkayButton()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = true;
            CalibrateShowCancelButton = false;
        }

        private void ActivateOkayCancelButtons()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = true;
            CalibrateShowCancelButton = true;
        }

        /// <summary>
        /// Called after each wait on a user response and again in CalibrateMeter's finally block,
        /// so no calibration button stays visible after a run.
        /// </summary>
        private void HideCalButtons()
        {
            CalibrateShowYesButton = false;
            CalibrateShowNoButton = false;
            CalibrateShowOkayButton = false;
            CalibrateShowCancelButton = false;
        }

        /// <summary>
        /// Refreshes the meter's measurement properties and then its system properties when the
        /// active tab changes.
        /// </summary>
        public override void ActiveTabChanged()
        {
            meterModel.GetMeasurementProperties(true);
            meterModel.GetSystemProperties(false);
        }
    }
}
