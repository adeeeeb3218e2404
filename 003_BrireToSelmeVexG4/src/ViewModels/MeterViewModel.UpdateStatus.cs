/*
 * Turns one status JSON reply from the meter into rows of the shared status list and into
 * view-model state. UpdateStatus reads the "Status" object in stages. For any non-null status it
 * handles indicator bits, the meter and PC clocks, mode, run and status flags, memory, USB,
 * notifications and file count. Connection, model, firmware, power, lock and preamp fields are
 * handled only when the call is a slow status. A missing "Status" object raises
 * lostConnectionCounter instead. Each stage finds its row by item ID and sets its Value or
 * visibility; at the end a file-list refresh may start and the visible list is rebuilt on the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.Dialogs;
using NodaTime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.G4.Core;
using SlmStatusItem = BrireTo.SelmeVex.G4.Core.SlmStatusItem;
using NodaTime.TimeZones;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {

        private void UpdateStatus(StatusType type, JObject jsonObject)
        {
            // Only the outer object must be non-null; a reply without a "Status" member is not an
            // error here and is counted as a possible lost connection further down.
            if(jsonObject == null)
                throw new ArgumentNullException(nameof(jsonObject));

            SlmStatusItem statusItem = null;
            string meterTime = string.Empty;
            DateTime meterTimeUtc = DateTime.MinValue;
            DateTime pcTimeUtc = DateTime.MinValue;
            // Started before the null check and restarted once a status is found, so its elapsed
            // time covers the work between that point and the clock calculation, which is added to
            // the meter time as processing delay.
            Stopwatch llStopWatch = Stopwatch.StartNew();
            // Every row lookup below searches this one shared collection by ItemID and takes the
            // first match, so the IDs used here must exist in the master list.
            ObservableCollection<SlmStatusItem> itemList = MainWindow.MasterStatusObjectList.StatusComponentList;

            bool isDirty = false;
            bool isFileCountDirty = false;
            // Reused as a scratch result for each TryParse below; each stage overwrites it, so its
            // value only describes the most recent parse.
            bool isValidSlmStatus = true;
            uint runFlags = 0;
            uint statusFlags = 0;
            uint freeMemory = 0;
            uint totalMemory = 0;
            int parsedInt = 0;
            int uiMeterState = 0;
            uint uiRunFlags = 0;
            float parsedFloat = 0;
            string sModel = "";

            JObject jsStatus = (JObject)jsonObject["Status"];
            if(null != jsStatus)
            {
                llStopWatch.Restart();
                // Queued to the UI dispatcher without waiting, so SetStatus may run after later
                // stages of this method; it receives the same jsStatus object that the rest of the
                // method reads.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    JsSettingsMount.SetStatus(jsStatus);
                }));
                try
                {
                    // A status is bogus when nMode lies outside the InstrumentMode range from SLM
                    // to AudCal. A missing nMode is read as -1 and judged against the same range,
                    // so the indicator handling below is skipped for it.
                    bool bogusStatus = (int)(jsStatus["nMode"] ?? -1) < (int)InstrumentMode.SLM || (int)(jsStatus["nMode"] ?? -1) > (int)InstrumentMode.AudCal;
                    if(Is831C && null != jsStatus["indicators"] && !bogusStatus)
                    {
                        // The indicators value is reinterpreted as the Indicator flag set; an
                        // all-clear value is treated as "no information" and skips every
                        // indicator-driven update.
                        Indicator indicators = (Indicator)((null != jsStatus["indicators"]) ? (uint)jsStatus["indicators"] : 0);
                        if(indicators != Indicator.None)
                        {
                            // Only the CalRunning and Calibrated bits are compared between calls.
                            // When either bit flips, the audio stream is stopped, both settings
                            // groups are flagged for refresh, and system and measurement
                            // properties are re-read from the meter.
                            uint propStatus = (uint)(indicators) & (uint)(Indicator.CalRunning | Indicator.Calibrated);
                            if(propStatus != _lastPropStatus)
                            {
                                _lastPropStatus = propStatus;
                                meterModel.KillAudioStream(AudioStreamKillCause.SettingsChanged);
                                meterModel.flagRefreshSettings = RefreshSettingsFlags.Measurement | RefreshSettingsFlags.System;
                                meterModel.GetSystemProperties(true);
                                meterModel.GetMeasurementProperties(false);
                            }
                            // The meter has stopped streaming while this side still thinks a
                            // stream is running, so the local stream is closed with the
                            // StreamEndedNicely cause rather than a settings-change cause.
                            if((!indicators.HasFlag(Indicator.AudioStreaming)) &&
                                (meterModel.StreamingAudio))
                            {
                                meterModel.KillAudioStream(AudioStreamKillCause.StreamEndedNicely);
                            }
                            // The meter-side streaming flag is written only when it differs from
                            // the indicator bit, so repeated identical status replies leave
                            // MeterIsStreamingAudio untouched.
                            if(indicators.HasFlag(Indicator.AudioStreaming) != meterModel.MeterIsStreamingAudio)
                            {
                                meterModel.MeterIsStreamingAudio = indicators.HasFlag(Indicator.AudioStreaming);
                            }
                            // True when either the GPS or the NTP date/time sync bit is set; both
                            // bits are masked together and any nonzero result counts.
                            UsingNtpGpsTimeSync = (int)(indicators & (Indicator.SyncDatetimeGps | Indicator.SyncDatetimeNtp)) > 0;
                        }
                    }
                    else if(bogusStatus)
                    {
                        ConsoleHelper.WriteLine($"{DateTime.Now.TimeOfDay}: Bogus Status");
                    }

                    string meterZone = "";
                    // Defaults passed by reference; GetMeterZoneInfo may replace them. Only
                    // meterZone is used later, as the IANA id for the time zone lookup.
                    int meterTzOffsetHrs = -6;
                    int meterTzOffsetMin = 0;
                    GetMeterZoneInfo(ref meterZone, ref meterTzOffsetHrs, ref meterTzOffsetMin);

                    uint tv_sec = 0;
                    uint tv_usec = 0;
                    // Both tv_sec and tv_usec must be present and parse as unsigned integers; the
                    // chained && skips the later parses as soon as one step fails.
                    isValidSlmStatus = (jsStatus["tv_sec"] != null && jsStatus["tv_usec"] != null);
                    isValidSlmStatus = isValidSlmStatus && uint.TryParse((jsStatus["tv_sec"]).ToString(), out tv_sec);
                    isValidSlmStatus = isValidSlmStatus && uint.TryParse((jsStatus["tv_usec"]).ToString(), out tv_usec);
                    string dateFormat = "dd MMM yyyy HH:mm:ss";
                    // For 831C meters the NodaTime pattern gains the "x" field so the shown meter
                    // and PC times include their zone.
                    if(meterModel.Is831C())
                    { 
                        dateFormat += " x";
                    }
                    // Clock rows are updated only for a valid timestamp above this lower bound and
                    // outside the excluded second range checked next; otherwise the time, zone, PC
                    // time and delta rows keep their previous values.
                    if(isValidSlmStatus && (tv_sec > 946684800))
                    {
                        if((tv_sec < 1483203600) || (tv_sec > 1483228800))
                        {
                            llStopWatch.Stop();
                            // Adds processing and transport delay to the meter time in
                            // milliseconds. Example: tv_usec 500000 gives 500, stopwatch 3 and
                            // CommandAverage 400000 gives 400000/10000/2 = 20, so addTime is 523.
                            // When tv_usec is 0 no correction at all is added.
                            int addTime = tv_usec > 0 ? (int)(tv_usec / 1000) + (int)(llStopWatch.ElapsedMilliseconds) + (int)(CommandAverage / 10000 / 2) : 0;
                            DateTime dtMeter = SlmConstants.Epoch.AddSeconds(tv_sec) + new TimeSpan(0, 0, 0, 0, addTime);
                            // FromDateTime keeps only the wall-clock fields, so the meter time is
                            // then placed into the meter's own zone rather than converted from
                            // UTC.
                            LocalDateTime lDtMeter = NodaTime.LocalDateTime.FromDateTime(dtMeter);
                            // GetZoneOrNull returns null for an id the TZDB does not know; the
                            // lenient placement that follows would then throw, and the catch below
                            // logs and rethrows it.
                            DateTimeZone tzMeter = DateTimeZoneProviders.Tzdb.GetZoneOrNull(meterZone);
                            // InZoneLeniently resolves wall times that fall into a DST gap by
                            // shifting forward and ambiguous times by taking the earlier mapping,
                            // so no exception comes from transitions.
                            ZonedDateTime zDtMeter = lDtMeter.InZoneLeniently(tzMeter);
                            // The PC wall time from PcTime is treated the same way, placed into
                            // the system default TZDB zone, so both sides are compared as UTC
                            // instants.
                            LocalDateTime lDtPc = NodaTime.LocalDateTime.FromDateTime(PcTime);
                            DateTimeZone tzPc = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                            ZonedDateTime zDtPc = lDtPc.InZoneLeniently(tzPc);

                            // Both zones are mapped to Windows zone ids; MeterWinZoneId is written
                            // only when it changes and is later compared to the PC's id to decide
                            // whether the zone row is shown.
                            string meterWinZoneId = IanaToWindowsZoneId(tzMeter.Id);
                            string pcWinZoneId = IanaToWindowsZoneId(tzPc.Id);
                            if(meterWinZoneId != MeterWinZoneId)
                            {
                                MeterWinZoneId = meterWinZoneId;
                            }
                            pcTimeUtc = zDtPc.ToDateTimeUtc();
                            meterTimeUtc = zDtMeter.ToDateTimeUtc();
                            meterTime = zDtMeter.ToString(dateFormat, CultureInfo.InvariantCulture);

                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.INST_TIME select X).FirstOrDefault();
                            statusItem.Value = meterTime;
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.INST_TIME_ZONE select X).FirstOrDefault();
                            // The zone row is hidden by default; only 831C meters fill it with the
                            // zone id followed by its current offset in NodaTime's minimal offset
                            // format, and show it only when meter and PC zones differ.
                            statusItem.ShowInMaxNormalView = false;
                            if(meterModel.Is831C())
                            {
                                string offset = zDtMeter.Offset.ToString("m", null);
                                meterTime = $"{meterZone} (GMT{offset})";
                                statusItem.Value = meterTime;
                                statusItem.ShowInMaxNormalView = MeterWinZoneId != pcWinZoneId;
                            }

                            meterTime = zDtPc.ToString(dateFormat, CultureInfo.InvariantCulture);
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PC_TIME select X).FirstOrDefault();
                            statusItem.Value = meterTime;

                            // Positive when the PC clock is ahead. Example: PC at 12:00:00.250 UTC
                            // and meter at 12:00:00.100 UTC give 150 ms, which UpdateDelta
                            // receives.
                            LastDelta = pcTimeUtc - meterTimeUtc;
                            UpdateDelta(LastDelta);

                            // After more than 10 samples the averaged delta from DeltaAverage
                            // ticks is shown; before that the average slot just repeats the
                            // current delta.
                            TimeSpan delta = DeltaCount > 10 ? TimeSpan.FromTicks(DeltaAverage) : LastDelta;
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.DELTA_TIME select X).FirstOrDefault();
                            // C is the current delta, A the average, L the stopwatch milliseconds
                            // up to the stop above, and RTT CommandAverage divided by 10000; each
                            // value is a whole number.
                            statusItem.Value = $"C: {LastDelta.TotalMilliseconds:F0}, A: {delta.TotalMilliseconds:F0}, L: {llStopWatch.ElapsedMilliseconds:D2}, RTT: {(CommandAverage / 10000):D2}";

                        }
                    }
                }
                catch(NullReferenceException ne)
                {
                    string message = ne.Message;
                    LogFile.WriteLog($"Exception occurred in PopulateStatus().  Message: {message}");
                    // Rethrowing leaves UpdateStatus, so for this reply the mode, flags, memory,
                    // header fields, file-list refresh and status list reload below do not run.
                    throw;
                }
                catch(Exception e)
                {
                    string message = e.Message;
                    LogFile.WriteLog($"Exception occurred in PopulateStatus().  Message: {message}");
                    throw;
                }
                llStopWatch.Reset();

                // nMode is parsed again independently of the bogus check; any integer becomes
                // MeterInstrumentMode even if outside the named range, which lands in the default
                // branch for 831 meters.
                isValidSlmStatus = int.TryParse(jsStatus["nMode"].ToString(), out parsedInt);
                if(isValidSlmStatus)
                {
                    int legacyInstrumentMode = parsedInt;
                    MeterInstrumentMode = (InstrumentMode)legacyInstrumentMode;
                    IsAudCalMode = InstrumentMode.AudCal == MeterInstrumentMode;
                    // Visibility defaults are reset on every status: calibrate tab shown and audio
                    // streaming hidden, and the mode switch below turns them back on or off per
                    // meter family.
                    IsCalibrateTabVisible = true;
                    IsAudioStreamingVisible = false;
                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.OPS_MODE select X).FirstOrDefault();
                    if(meterModel.Is831())
                    {
                        switch(MeterInstrumentMode)
                        {
                            case InstrumentMode.SLM:
                                statusItem.Value = "SLM";
                                // Audio streaming is shown only when the option bit is set in
                                // TAG_OPTION_FLAGS and also in TAG_MASK_OPTION; all three operands
                                // of the AND must share the AudioStreaming bit for a nonzero
                                // result.
                                if(null != meterModel.jSystemProperties &&
                                    null != meterModel.jSystemProperties["TAG_OPTION_FLAGS"] &&
                                    0 < ((uint)meterModel.jSystemProperties["TAG_OPTION_FLAGS"] & (uint)meterModel.jSystemProperties["TAG_MASK_OPTION"] & (uint)(AllOptionFlags.AudioStreaming)))
                                { 
                                    IsAudioStreamingVisible = true;
                                }
                                break;
                            case InstrumentMode.FFT:
                                statusItem.Value = "FFT";
                                break;
                            case InstrumentMode.Protocol:
                                statusItem.Value = "RA";
                                break;
                            case InstrumentMode.AudCal:
                                statusItem.Value = "AudCal";
                                break;
                            default:
                                // An unrecognized mode keeps whatever text the row already had and
                                // writes UNKNOWN only when it was empty; the calibrate tab is
                                // hidden either way.
                                if(string.IsNullOrEmpty(statusItem.Value as string))
                                { 
                                    statusItem.Value = "UNKNOWN";
                                }
                                IsCalibrateTabVisible = false;
                                break;
                        }
                    }
                    else if(meterModel.IsHVM())
                    {
                        IsCalibrateTabVisible = false;
                        IsAudioStreamingVisible = false;
                        // HVM meters use the raw nMode number: 0 vibration, 1 hand-arm, 2
                        // whole-body, and any other value falls back to vibration.
                        switch(legacyInstrumentMode)
                        {
                            case 0:
                                statusItem.Value = Resources.GIDS_MODE_VIBRATION;
                                break;
                            case 1:
                                statusItem.Value = Resources.GIDS_MODE_HAND_ARM;
                                break;
                            case 2:
                                statusItem.Value = Resources.GIDS_MODE_WHOLE_BODY;
                                break;
                            default:
                                statusItem.Value = Resources.GIDS_MODE_VIBRATION;
                                break;
                        }
                    }
                    else if(meterModel.IsLxT())
                    {
                        statusItem.Value = "SLM";
                    }
                    // A change in the displayed mode text on non-HVM meters marks the file list
                    // dirty, sends the messenger notifications for the measurement and system
                    // property indexes, and waits 200 ms through MessagePump before continuing.
                    if(statusItem.Value != previousMeterMode && !meterModel.IsHVM())
                    {
                        previousMeterMode = (string)statusItem.Value;

                        isDirty = true;

                        App.Messenger.NotifyColleagues("Meant to tell the file lists to refresh", PropsIndex.SlmMeasProps);
                        App.Messenger.NotifyColleagues("Meant to tell the file lists to refresh", PropsIndex.SlmSysProps);
                        MessagePump.SleepWithPump(200);
                    }
                }
                // uiRunFlags feeds GetMeterState; the resulting state is shown as text in the
                // SLM_STATE row and stored as an integer on meterModel.State. If parsing fails
                // runFlags stays 0.
                isValidSlmStatus = uint.TryParse(jsStatus["uiRunFlags"].ToString(), out uiRunFlags);
                if(isValidSlmStatus)
                {
                    runFlags = uiRunFlags;
                    meterOperationState = GetMeterState(runFlags);
                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.SLM_STATE select X).FirstOrDefault();
                    statusItem.Value = meterOperationState.ToString();
                    meterModel.State = (int)meterOperationState;
                }

                // The status flags are parsed into the uiRunFlags local and then copied into
                // statusFlags; the data view is inactive while the EditBusy bit is set and active
                // otherwise.
                isValidSlmStatus = uint.TryParse(jsStatus["uiStatusFlags"].ToString(), out uiRunFlags);
                if(isValidSlmStatus)
                {
                    statusFlags = uiRunFlags;
                    MeterDataViewActive = ((statusFlags & (uint)DisplayFlags.EditBusy) > 0) ? false : true;
                }

                // Any exception in this block is swallowed, so a missing field ends the memory,
                // USB, notification and file-count steps early, but the data and flag rows after
                // the block are still written.
                try
                {
                    isValidSlmStatus = uint.TryParse(jsStatus["free_mem_kb"].ToString(), out freeMemory);
                    if(isValidSlmStatus)
                    {
                        isValidSlmStatus = uint.TryParse(jsStatus["total_mem_kb"].ToString(), out totalMemory);
                        if(isValidSlmStatus && totalMemory > 0)
                        {
                            // For 831C meters whose uiMeterState equals 16, the two memory rows
                            // show the file-system and maintenance texts instead of numbers.
                            if(meterModel.Is831C() && null != jsStatus["uiMeterState"] && 16 == (int)jsStatus["uiMeterState"])
                            {
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.FREE_MEMORY select X).FirstOrDefault();
                                statusItem.Value = Resources.GIDS_fileSystem;
                                // Total goes away for cold boot (uiMeterState)
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.TOTAL_MEMORY select X).FirstOrDefault();
                                statusItem.Value = $"{Resources.GIDS_maintenance}...";
                            }
                            else
                            {
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.FREE_MEMORY select X).FirstOrDefault();
                                freeMemory = freeMemory < 0 ? 0 : freeMemory;
                                totalMemory = totalMemory < 0 ? 0 : totalMemory;
                                int percentOpen = 0;
                                if(freeMemory > 0 && totalMemory > 0)
                                {
                                    // Example: 12000 kB free of 48000 kB gives 12000/48000*100 =
                                    // 25, shown as "25%  (12,000 kB)" with group separators from
                                    // the current culture; zero free memory shows 0%.
                                    percentOpen = (int)(((float)freeMemory / (float)totalMemory) * 100);
                                }
                                statusItem.Value = $"{percentOpen}%  ({freeMemory:N0} kB)".ToString();
                                // HVM200 meters skip the total here; their total row is written in
                                // the slow-status section together with a flag-based label.
                                if(!IsHVM200 && totalMemory > 0)
                                {
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.TOTAL_MEMORY select X).FirstOrDefault();
                                    statusItem.Value = $"{totalMemory:N0} kB".ToString();
                                }
                            }
                        }
                    }

                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.USB_DRIVE select X).FirstOrDefault();
                    if(meterModel.Is831C())
                    {
                        // The USB row is visible only for 831C meters; other models hide it and
                        // never change its value here.
                        statusItem.ShowInMaxNormalView = true;
                        if(null != meterModel.jSystemProperties && null != meterModel.jSystemProperties["TAG_USB_STORAGE"])
                        {
                            int storageType = (int)meterModel.jSystemProperties.SelectToken("TAG_USB_STORAGE", false);
                            // Primary storage is decided by comparing TAG_USB_STORAGE from the
                            // system properties, not from the status reply, with the Primary
                            // setting.
                            bool isPrimary = (int)USBStorageSetting.Primary == storageType;

                            int usbState = 0;
                            statusItem.Value = $"Unknown";
                            // The same indicators field used earlier is reread as UsbIndicators; a
                            // failed parse or a value of 0 leaves the row at "Unknown".
                            isValidSlmStatus = int.TryParse(jsStatus["indicators"].ToString(), out usbState);
                            if(isValidSlmStatus && usbState > 0)
                            {
                                UsbIndicators usbIndicators = (UsbIndicators)usbState;
                                ConsoleHelper.WriteLine($"USB State: {usbIndicators}");
                                bool hasUSBPresence = usbIndicators.HasFlag(UsbIndicators.Present);
                                bool hasUSBActivePrimary = usbIndicators.HasFlag(UsbIndicators.ActivePrimary);
                                // Five outcomes: for primary storage the row reports present and
                                // active, present but not active, or not present; for non-primary
                                // storage it reports only present or not present.
                                if(isPrimary)
                                {
                                    if(hasUSBPresence)
                                    {
                                        if(hasUSBActivePrimary)
                                        {
                                            statusItem.Value = Resources.GIDS_primaryPresentActive;
                                        }
                                        else
                                        {
                                            statusItem.Value = Resources.GIDS_primaryPresentNotActive;
                                        }
                                    }
                                    else
                                    {
                                        statusItem.Value = Resources.GIDS_primaryNotPresent;
                                    }
                                }
                                else
                                {
                                    if(hasUSBPresence)
                                    {
                                        statusItem.Value = Resources.GIDS_notPrimaryPresent;
                                    }
                                    else
                                    {
                                        statusItem.Value = Resources.GIDS_notPrimaryNotPresent;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        statusItem.ShowInMaxNormalView = false;
                    }
                    // Notification handling runs on a thread-pool thread, so it may finish long
                    // after this method returns; the closure keeps a reference to jsStatus.
                    System.Threading.ThreadPool.QueueUserWorkItem(d => {
                        if(meterModel.Is831C())
                        {
                            NotificationID? notifID;
                            try
                            {
                                // Only the low 24 bits of notifID are kept; a value that cannot be
                                // converted to uint makes notifID null and nothing is handled.
                                notifID = (NotificationID)((uint)(jsStatus["notifID"] ?? 0) & 0xFFFFFF);
                            }
                            catch (Exception)
                            {
                                notifID = null;
                            }

                            if (notifID != null && notifID != 0)
                            {
                                bool pollIt = true;
                                // handleNotif acts as a gate under notifLock: the first thread to
                                // see it true clears it and handles the notification, and any
                                // thread arriving meanwhile skips its notification rather than
                                // waiting.
                                lock(notifLock)
                                {
                                    if (handleNotif == false)
                                        pollIt = false;
                                    handleNotif = false;
                                }
                                if(pollIt)
                                { 
                                   // Waits two seconds before acting, which keeps the gate closed
                                   // for at least that long, so repeated status replies carrying
                                   // the same notification during that time are skipped.
                                   System.Threading.Thread.Sleep(2000);
                                   UInt32 notifFlags = (uint)jsStatus["notifFlags"];
                                   JObject response = null;
                                   // A no-file-info notification is acknowledged and then the data
                                   // file list is refreshed; a file-operation error shows a
                                   // message box first and is acknowledged after it closes. Any
                                   // other ID passes the gate with no action.
                                   if (notifID == NotificationID.notifNoFileInfo) 
                                   {
                                      meterModel.PostCommandToHLD($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success", out response);
                                      RefreshDataFileList();
                                   }
                                   else if (notifID == NotificationID.notifFileOperationError) 
                                   {
                                      MsgBox.Show(Resources.GIDS_FILE_OPERATION_ERROR, "", MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                                      meterModel.PostCommandToHLD($"/sdk?func=acknotif&id={(uint)notifID}&code={notifFlags}", "Success", out response);
                                   }
                                   // The gate is reopened only on this path; an exception thrown
                                   // between closing and reopening would leave it closed.
                                   lock(notifLock)
                                   {
                                       handleNotif = true;
                                   }
                                }
                            }
                        }
                    });
                    isValidSlmStatus = Int32.TryParse(jsStatus["file_count"].ToString(), out int fileCount);
                    if(isValidSlmStatus && fileCount >= 0)
                    {
                        // Counts at or above the cap, 200000 for HVM200 and 15000 otherwise, leave
                        // the NUM_RECORDS row unchanged, but previousFileCount and the page
                        // properties still follow the new count.
                        int maxFiles = IsHVM200 ? 200000 : 15000;
                        if(fileCount < maxFiles)
                        {
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.NUM_RECORDS select X).FirstOrDefault();
                            statusItem.Value = $"{fileCount:D1} {Resources.GIDS_FILES}";
                        }

                        // A changed count raises MultipleFilePages and PageCount and sets
                        // isFileCountDirty, which starts a file-list refresh at the end of the
                        // method.
                        if(fileCount != previousFileCount)
                        {
                            previousFileCount = fileCount;
                            isFileCountDirty = true;
                            OnPropertyChanged(nameof(MultipleFilePages));
                            OnPropertyChanged(nameof(PageCount));
                        }
                    }
                }
                catch
                {
                    // ignored
                }

                // These four rows come from the runFlags_ fields, not from values parsed in this
                // method, and are rewritten on every non-null status.
                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.DATA_VALID select X).FirstOrDefault();
                statusItem.Value = runFlags_dataValid ? "valid" : "not valid";
                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.DATA_STORED select X).FirstOrDefault();
                statusItem.Value = runFlags_dataStored ? "no data" : "unstored data";
                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.DATA_WAIT select X).FirstOrDefault();
                statusItem.Value = runFlags_dataWait ? "pending" : "----";
                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.DATA_RESET select X).FirstOrDefault();
                statusItem.Value = runFlags_dataReset ? "reset" : "----";

                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.STATUS_FLAGS select X).FirstOrDefault();
                // Both flag words are shown as eight hexadecimal digits, for example 0x1A as
                // "0000001A"; a flag word that failed to parse shows as "00000000".
                statusItem.Value = statusFlags.ToString("X8");
                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.RUN_FLAGS select X).FirstOrDefault();
                statusItem.Value = runFlags.ToString("X8");

                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.COMMS_LATENCY select X).FirstOrDefault();
                // CommandAverage divided by 10000 is padded to four digits, so 37 shows as "RTT:
                // 0037 milliseconds".
                statusItem.Value = $"RTT: {(int)(CommandAverage / 10000):D4} milliseconds";
            }
            else
            {
                // Counts status replies without a "Status" object; this path writes no rows, but
                // the file-list check and list reload at the end still run.
                ++lostConnectionCounter;
            }
            // Update header bar fields
            // Catch exception here as a catchall for the type of connection loss that results in jsStatus == null,
            // indicating the meter has disconnected without notice.
            try
            {
                if(StatusType.Slow == type)
                {
                    if(null != jsStatus)
                    {
                        // The whole reply, not just the "Status" object, is kept on the model as
                        // the page status.
                        meterModel.PageStatusObject = jsonObject;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.CONN_TYPE select X).FirstOrDefault();
                        statusItem.Value = ConnectionTypes.TCPIP == ConnectionType ? "TCP/IP" : $"{ConnectionType}";
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.CONN_STRING select X).FirstOrDefault();
                        // Remove the bulk of the IMU resource string
                        int idx = ConnectionString.IndexOf("Resources");
                        if(0 < idx)
                        {
                            statusItem.Value = ConnectionString.Remove(idx - 3, 12);
                        }
                        else
                        {
                            statusItem.Value = ConnectionString;
                        }

                        // Any text before "USB" is dropped, the tail from the last semicolon is
                        // cut, remaining semicolons become ", " and trailing commas, dots and
                        // spaces are trimmed. Example: "x;USB0::a;b;" becomes "USB0::a;b;", then
                        // "USB0::a;b", then "USB0::a, b".
                        idx = statusItem.Value.IndexOf("USB");
                        if(idx > 0)
                        {
                            if(idx < ((string)statusItem.Value).Length)
                                statusItem.Value = statusItem.Value.Remove(0, idx);
                        }
                        idx = statusItem.Value.LastIndexOf(";");
                        if(idx > 0)
                        {
                            if(idx < ((string)statusItem.Value).Length)
                                statusItem.Value = statusItem.Value.Remove(idx);
                        }
                        statusItem.Value = statusItem.Value.Replace(";", ", ");
                        char[] charsToTrim = { ',', '.', ' ' };
                        statusItem.Value = statusItem.Value.TrimEnd(charsToTrim);

                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.MODEL select X).FirstOrDefault();
                        sModel = jsStatus["sModel"].ToString();
                        // "LxT SE" is checked first so a model containing both that and another
                        // LxT name gets the SE product text; models matching none are shown as
                        // reported.
                        if(sModel.Contains("LxT SE"))
                        {
                            statusItem.Value = Resources.GIDS_SoundExpertLxT;
                        }
                        else if(sModel.Contains("LxT1") || sModel.Contains("LxT2"))
                        {
                            statusItem.Value = Resources.GIDS_SoundTrackLxT;
                        }
                        else
                        {
                            statusItem.Value = sModel;
                        }
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.SERNUM select X).FirstOrDefault();
                        statusItem.Value = jsStatus["sSerialNumber"].ToString();

                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.FW_VERSION select X).FirstOrDefault();
                        // The firmware text is reread and localized only when the row holds a
                        // string that differs from MeterFirmwareVersion; once both match, later
                        // replies do not update it.
                        if(statusItem.Value is string value && value != MeterFirmwareVersion)
                        {
                            value = jsStatus["fw_ver"].ToString();
                            value = LocalizeFirmwareVersion(value);
                            statusItem.Value = value;
                            MeterFirmwareVersion = value;
                        }

                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.INT_ET_FW_VER select X).FirstOrDefault();
                        statusItem.Value = intEtFwVersion;
                        statusItem.ShowInMaxNormalView = intEtConnected;

                        // Runs while intEtFwVersion is empty; either branch below leaves it
                        // non-empty, so the INT-ET check is done at most once per successful run
                        // of this block.
                        if(String.IsNullOrEmpty(intEtFwVersion) == true)
                        {
                            int retries = 0;
                            // Waits at most 10 × 50 ms = 500 ms for the system properties to
                            // arrive; if they are still missing the INT-ET row keeps its current
                            // values and the check repeats on the next slow status.
                            while(null == meterModel.jSystemProperties && 10 > retries)
                            {
                                retries++;
                                System.Threading.Thread.Sleep(50);
                            }
                            if(null != meterModel.jSystemProperties)
                            {
                                IPAddress hldAddr = DoDNSLookup(IpAddress);
                                string ipAddr = (string)meterModel.jSystemProperties["TAG_IP_ADDRESS"];
                                hldVersion = jsStatus["sHldVersion"].ToString();
                                // 831A gets the Wi-Fi connection indicator set wrong when a TCPIP connection
                                // is in non-routable link-local address mode, thinking the the IMU is not connected
                                // Not having a solution to this at the moment, the check for the addresses not
                                // matching is being bypassed when meter is 831A.
                                IsINT_ET = (bool?)jsStatus["INT_ET"];
                                // The INT-ET counts as reachable only over TCP/IP and only when
                                // the meter's reported IP address equals the resolved address of
                                // IpAddress, or the meter is an 831A.
                                if((ipAddr == hldAddr.ToString() || Is831A) &&
                                    ConnectionTypes.TCPIP == ConnectionType)
                                {
                                    statusItem.Value = intEtFwVersion = hldVersion;
                                    statusItem.ShowInMaxNormalView = intEtConnected = true;
                                }
                                else
                                {
                                    // We're Wi-Fi connecting to a meter that has an INT-ET, but we can't see it because we're
                                    // behind a firewall.  Displaying the INT-ET IP address is misleading, because the user
                                    // cannot connect to it.  So we hide the INT-ET IP address in this type of scenario.
                                    intEtFwVersion = "noIntEt";
                                    intEtConnected = false;
                                }
                            }
                        }

                        if(IsHVM200)
                        {
                            // For HVM200 the total memory row is rewritten; when bit 0x40000000 of
                            // nErrorFlags is set "(Internal)" is appended. nErrorFlags is parsed
                            // into runFlags, whose value was already shown above.
                            isValidSlmStatus = uint.TryParse(jsStatus["total_mem_kb"].ToString(), out totalMemory);
                            if(isValidSlmStatus)
                            {
                                isValidSlmStatus = uint.TryParse((jsStatus["nErrorFlags"]).ToString(), out runFlags);
                            }

                            if(isValidSlmStatus)
                            {
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.TOTAL_MEMORY select X).FirstOrDefault();
                                statusItem.Value = $"{totalMemory:N0} kB {((runFlags & 0x40000000) != 0 ? "(Internal)" : "")}".ToString();
                            }
                        }

                        if(Is831)
                        {
                            // The UI lock command is sent when the meter's status flags lack the
                            // display flag for the current connection type. Other connection types
                            // keep uint.MaxValue as the mask, so the lock is sent only when all
                            // status flags are zero.
                            uint? meterStatusFlags = (uint?)jsStatus["uiStatusFlags"];
                            uint displayNavFlag = uint.MaxValue;
                            switch(meterModel.ConnectionType)
                            {
                                case MeterModel.ConnectionTypes.USB:
                                case MeterModel.ConnectionTypes.TCPIP:
                                    displayNavFlag = (uint)MeterDisplayFlags.User;
                                    break;
                                case MeterModel.ConnectionTypes.Serial:
                                    displayNavFlag = (uint)MeterDisplayFlags.SerialOut;
                                    break;
                                case MeterModel.ConnectionTypes.Analog:
                                    displayNavFlag = (uint)MeterDisplayFlags.AnalogOut;
                                    break;
                            }
                            if(meterStatusFlags != null
                               && (meterStatusFlags & displayNavFlag) == 0)
                            {
                                JObject response = null;
                                meterModel.GetJSON("/sdk?func=lockui&lock=true", "Success", out response);
                            }
                        }

                        isValidSlmStatus = float.TryParse(jsStatus["fBatVolt"].ToString(), out parsedFloat);
                        if(isValidSlmStatus)
                        {
                            float batteryVoltage = parsedFloat;
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.BAT_VOLTAGE select X).FirstOrDefault();
                            // HVM200 hides the voltage row and shows fBatVolt in the charge row as
                            // a percentage with a state label. Other HVM meters show volts and
                            // hide the charge row, and non-HVM meters only show volts and hide the
                            // charge row without changing the voltage row's visibility.
                            if(IsHVM)
                            {
                                if(IsHVM200)
                                {
                                    statusItem.ShowInMaxNormalView = false;
                                    statusItem.ShowInMinView = false;
                                    string lbl = "";
                                    // A missing nBatState leaves the label empty; any state text
                                    // outside "0" to "4" gets the error label.
                                    if(null != jsStatus["nBatState"])
                                    {
                                        string state = jsStatus["nBatState"].ToString();
                                        switch(state)
                                        {
                                            case "0":
                                                lbl = " - " + Resources.GIDS_BAT_CHARGING;
                                                break;
                                            case "1":
                                                lbl = " - " + Resources.GIDS_BAT_MISSING;
                                                break;
                                            case "2":
                                                lbl = " - " + Resources.GIDS_BAT_DISCHARGING;
                                                break;
                                            case "3":
                                                lbl = " - " + Resources.GIDS_BAT_CHARGED;
                                                break;
                                            case "4":
                                                lbl = " - " + Resources.GIDS_BAT_LOW;
                                                break;
                                            default:
                                                lbl = " - " + Resources.GIDS_BAT_ERROR;
                                                break;
                                        }
                                    }
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.BAT_CHARGE select X).FirstOrDefault();
                                    statusItem.Value = $"{batteryVoltage:N1}%{lbl}";
                                    statusItem.ShowInMaxNormalView = true;
                                }
                                else
                                {
                                    statusItem.Value = $"{batteryVoltage:N1} V".ToString();
                                    statusItem.ShowInMaxNormalView = true;
                                    statusItem.ShowInMinView = true;
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.BAT_CHARGE select X).FirstOrDefault();
                                    statusItem.ShowInMaxNormalView = false;
                                }
                            }
                            else
                            {
                                statusItem.Value = $"{batteryVoltage:N1} V".ToString();
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.BAT_CHARGE select X).FirstOrDefault();
                                statusItem.ShowInMaxNormalView = false;
                            }
                        }

                        isValidSlmStatus = float.TryParse(jsStatus["fExtVolt"].ToString(), out parsedFloat);
                        if(isValidSlmStatus)
                        {
                            float externalVoltage = parsedFloat;
                            if(IsHVM)
                            {
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.EXT_VOLTAGE select X).FirstOrDefault();
                                // For HVM meters a reading of zero or less hides the external
                                // voltage row without clearing its old value, and the lock mode
                                // row is always hidden.
                                if(0 < externalVoltage)
                                {
                                    statusItem.Value = $"{externalVoltage:N1} V";
                                }
                                else
                                {
                                    statusItem.ShowInMaxNormalView = false;
                                }
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.LOCKMODE select X).FirstOrDefault();
                                statusItem.ShowInMaxNormalView = false;
                            }
                            else
                            {
                                float minExternalVoltage = 0;
                                if(null != meterModel.jSystemProperties &&
                                   null != meterModel.jSystemProperties["TAG_POWER_EXT_SHUTOFF"])
                                {
                                    minExternalVoltage = (float)meterModel.jSystemProperties["TAG_POWER_EXT_SHUTOFF"];
                                }

                                // External or USB power
                                if(externalVoltage >= minExternalVoltage)
                                {
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.EXT_VOLTAGE select X).FirstOrDefault();
                                    statusItem.Value = $"{externalVoltage:N1} V";
                                    statusItem.ShowInMaxNormalView = true;
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.USB_VOLTAGE select X).FirstOrDefault();
                                    statusItem.Value = $"{0:N1} V";
                                    statusItem.ShowInMaxNormalView = false;
                                }
                                else
                                {
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.USB_VOLTAGE select X).FirstOrDefault();
                                    statusItem.Value = $"{externalVoltage:N1} V";
                                    statusItem.ShowInMaxNormalView = true;
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.EXT_VOLTAGE select X).FirstOrDefault();
                                    statusItem.Value = $"{0:N1} V";
                                    statusItem.ShowInMaxNormalView = false;
                                }
                                isValidSlmStatus = int.TryParse(jsStatus["LockMode"].ToString(), out parsedInt);
                                if(isValidSlmStatus)
                                {
                                    int localLockModeValue = parsedInt;
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.LOCKMODE select X).FirstOrDefault();
                                    statusItem.ShowInMaxNormalView = true;
                                    // Values outside 0 to 3 leave the row visible with its
                                    // previous text and leave lockMode unchanged.
                                    switch(localLockModeValue)
                                    {
                                        case 0:
                                            statusItem.Value = Resources.GIDS_LOCKED_UNLOCKED;
                                            lockMode = LockMode.Unlocked;
                                            break;
                                        case 1:
                                            statusItem.Value = Resources.GIDS_LOCKED_MANUAL;
                                            lockMode = LockMode.LOCKED_MANUAL;
                                            break;
                                        case 2:
                                            statusItem.Value = Resources.GIDS_LOCKED_AUTO;
                                            lockMode = LockMode.LOCKED_AUTO;
                                            break;
                                        case 3:
                                            statusItem.Value = Resources.GIDS_LOCKED_FULLY;
                                            lockMode = LockMode.LOCKED_FULLY;
                                            break;
                                    }
                                }
                            }
                        }

                        // All six preamp detail rows are hidden first; only rows whose values
                        // parse in the 831 preamp branch below are shown again, so other meters
                        // and replies without PreampData keep them hidden.
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_SERNUM select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_FWVERSION select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;
                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_HEATER select X).FirstOrDefault();
                        statusItem.ShowInMaxNormalView = false;

                        if(!IsHVM)
                        {
                            string preamp = jsStatus["sPreamp"].ToString();
                            statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP select X).FirstOrDefault();
                            statusItem.Value = preamp;
                            EnableCalCheckButtonIfCorrectPreamp(preamp);
                            // A new, non-empty preamp name triggers a fresh read of calibration
                            // settings; the cal-check button is re-evaluated on every slow status
                            // regardless.
                            if(!String.IsNullOrEmpty(preamp) && preamp != previousPreamp)
                            {
                                previousPreamp = preamp;
                                GetCalSettingsFromMeter();
                            }

                            JObject status = (JObject)jsStatus["PreampData"];
                            if(null != status && Is831)
                            {
                                string qTempStr = "° C";
                                string notAvail = "-----";
                                isValidSlmStatus = int.TryParse(status["Units"].ToString(), out parsedInt);
                                // PreampData Units equal to 1 switches the temperature and dew
                                // point suffix to Fahrenheit; any other value keeps Celsius.
                                if(isValidSlmStatus && parsedInt == 1)
                                {
                                    qTempStr = "° F";
                                }
                                isValidSlmStatus = uint.TryParse(status["SerialNum"].ToString(), out runFlags);
                                if(isValidSlmStatus)
                                {
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_SERNUM select X).FirstOrDefault();
                                    // A serial number of 0 is shown as the not-available dashes,
                                    // while a failed parse leaves the row hidden.
                                    statusItem.Value = runFlags > 0 ? $"{runFlags}" : notAvail;
                                    statusItem.ShowInMaxNormalView = true;
                                }

                                // Only enabled for a newer PRM2103 Integral Preamplifier
                                if(preamp == "PRM2103")
                                {
                                    isValidSlmStatus = float.TryParse(status["Version"].ToString(), out parsedFloat);
                                    if(isValidSlmStatus)
                                    {
                                        statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_FWVERSION select X).FirstOrDefault();
                                        statusItem.Value = parsedFloat > 0 ? String.Format("{0:N2}", parsedFloat) : notAvail;
                                        statusItem.ShowInMaxNormalView = true;
                                    }
                                    statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_HEATER select X).FirstOrDefault();
                                    // parsedFloat still holds the parsed version here. If the version
                                    // failed to parse or was not positive, the heater shows as
                                    // unavailable.
                                    statusItem.Value = parsedFloat > 0 ? status["Heater"].ToString() : notAvail;
                                    statusItem.ShowInMaxNormalView = true;
                                }
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE select X).FirstOrDefault();
                                parsedFloat = SlmConstants.InvalidVal;
                                isValidSlmStatus = float.TryParse(status["Temp"].ToString(), out parsedFloat);
                                // Readings at or below InvalidVal plus 0.05 count as the meter's
                                // invalid sentinel and show dashes; valid readings show the
                                // reply's original text rather than the parsed number.
                                statusItem.Value = (isValidSlmStatus && parsedFloat > SlmConstants.InvalidVal + 0.05) ? $"{status["Temp"].ToString()}{qTempStr}" : notAvail;
                                statusItem.ShowInMaxNormalView = true;
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY select X).FirstOrDefault();
                                // The percent sign and trailing spaces are removed only for
                                // parsing; the row shows the original RH text, percent sign
                                // included.
                                string tempStr = status["RH"].ToString().Replace("%", "").TrimEnd();
                                parsedFloat = SlmConstants.InvalidVal;
                                isValidSlmStatus = float.TryParse(tempStr, out parsedFloat);
                                statusItem.Value = (isValidSlmStatus && parsedFloat > SlmConstants.InvalidVal + 0.05) ? $"{status["RH"]}" : notAvail;
                                statusItem.ShowInMaxNormalView = true;
                                statusItem = (from X in itemList where X.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT select X).FirstOrDefault();
                                parsedFloat = SlmConstants.InvalidVal;
                                isValidSlmStatus = float.TryParse(status["DewPoint"].ToString(), out parsedFloat);
                                statusItem.Value = (isValidSlmStatus && parsedFloat > SlmConstants.InvalidVal + 0.05) ? $"{status["DewPoint"].ToString()}{qTempStr}" : notAvail;
                                statusItem.ShowInMaxNormalView = true;
                            }
                        }
                    }
                    else
                    {
                        // Reached for a slow status without a "Status" object, which was already
                        // counted once above, so such a reply raises the counter by two.
                        ++lostConnectionCounter;
                    }

                    // Only a slow status with a "Status" object resets the counter; fast status
                    // replies never reset it.
                    if(null != jsStatus)
                        lostConnectionCounter = 0;
                }
            }
            catch
            {
            }
            // A refresh is started on a task only when the mode or file count changed and no
            // refresh is already pending; the task does not wait on this method.
            if((isDirty || isFileCountDirty) && !RefreshFileListPending)
            {
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    RefreshDataFileList();
                });
            }
            // Refresh the meter status list
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                LoadStatusList(MeterStatusList, statusTileSize);
            }));
        }
    }
}
