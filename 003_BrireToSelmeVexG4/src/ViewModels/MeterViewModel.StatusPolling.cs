/*
 * Reads the meter's status over SDK commands and turns a device file listing into file entries for
 * the view. PopulateStatus fetches either the full page status or the minimal status, retries once
 * after an abort when the meter reports Busy, and keeps a running average of response time. A
 * successful reply goes to UpdateStatus; a failed one bumps lostConnectionCounter, which
 * CheckLostConnection then examines. StartStatusTimer drives PopulateStatus from a background
 * loop, and the InPopulateStatus flag makes calls that overlap a running one skip their fetch.
 * ParseFileListings maps each listed file's suffix to an icon and instrument mode and adds
 * matching entries to MeasDataFileList on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Threading;

using Newtonsoft.Json.Linq;

using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.G4.Models;
using BrireTo.SelmeVex.G4.Utilities;

using Enum = System.Enum;
using Exception = System.Exception;
using String = System.String;
using System.Windows.Media.Imaging;
using BrireTo.SelmeVex.LDCommon.Utilities;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        #region MeasDataFileList management

        /// <summary>
        /// Builds one DataFileInfo per record in "DataFiles" and adds it only when it passes the
        /// mode filter below.
        /// </summary>
        private void ParseFileListings(JObject fileList)
        {
            foreach (JToken rec in (IEnumerable<JToken>)fileList["DataFiles"])
            {
                BitmapImage icon = SLMicon;
                InstrumentMode type = ((meterModel.MeterType == MeterType.Noisepad) ? InstrumentMode.Error : InstrumentMode.SLM);
                string name = "";
                string suffix = "";
                int index = 0;
                UInt32 size = 0;
                UInt64 dataTime = 0;
                PathType pathType = PathType.Normal;

                // Splits the name on dots. For example, "m1.s" gives name "m1" and suffix "s", and
                // "a.b.hvm1" gives name "a.b" and suffix "hvm1". A name with no dot, or with four
                // or more parts, keeps only the first part and gets an empty suffix, which the
                // next switch maps to Error.
                var parts = rec["name"].ToString().Split('.');
                if (parts.Length > 0)
                {
                    switch (parts.Length)
                    {
                        case 2:
                            name = parts[0];
                            suffix = parts[1];
                            break;
                        case 3:
                            name = parts[0]+"."+parts[1];
                            suffix = parts[2];
                            break;
                        default:
                            name = parts[0];
                            suffix = "";
                            break;
                    }
                }


                // Every branch sets both icon and type, so the defaults above are always replaced.
                // "raw" shares the HVM mode with "hvm1" and "hvm2" but has its own icon.
                switch (suffix)
                {
                    case "s":
                        icon = SLMicon;
                        type = InstrumentMode.SLM;
                        break;

                    case "r":
                        icon = RT60icon;
                        type = InstrumentMode.RT60;
                        break;

                    case "f":
                        icon = FFTicon;
                        type = InstrumentMode.FFT;
                        break;

                    case "a":
                        icon = AudCalicon;
                        type = InstrumentMode.Audio;
                        break;

                    case "hvm2":
                    case "hvm1":
                        icon = HVMicon;
                        type = InstrumentMode.HVM;
                        break;

                    case "raw":
                        icon = RAWicon;
                        type = InstrumentMode.HVM;
                        break;

                    default:
                        icon = ERRicon;
                        type = InstrumentMode.Error;
                        break;
                }
                index = (int)rec["index"];
                size = (UInt32)rec["size"];
                dataTime = (UInt64)rec["startTime"];
                // "location" is optional. Without it the entry stays PathType.Normal; with it, the
                // integer is cast straight to PathType.
                if (rec["location"] != null)
                {
                    pathType = (PathType)(int)rec["location"];
                }
                ConsoleHelper.WriteLine("File: [{0}], Index: [{1}], Size: [{2}], DateTime: [{3}]", name, index, size, dataTime);
                // HVM files always pass. SLM, FFT and RT60 files pass only when they match the
                // meter's current mode. Audio and Error files appear only when
                // ShowFilesForAllModes is set.
                if (MainWindowViewModel.ShowFilesForAllModes ||
                    (MeterInstrumentMode == InstrumentMode.SLM && type == InstrumentMode.SLM) ||
                    (MeterInstrumentMode == InstrumentMode.FFT && type == InstrumentMode.FFT) ||
                    (MeterInstrumentMode == InstrumentMode.RT60 && type == InstrumentMode.RT60) ||
                    (type == InstrumentMode.HVM))
                {
                    DataFileInfo tmp = new DataFileInfo(index, icon, name, size, dataTime, type, suffix, pathType);

                    // tmp is declared inside the loop, so each queued lambda holds its own entry.
                    // Both calls use the same priority, so fileListingEntry is set before the Add
                    // for that entry runs.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action((() => fileListingEntry = tmp)));
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action((() => MeasDataFileList.Add(tmp))));
                }
            }
        }
        #endregion

        /// <summary>
        /// Fetches status unless jsonObject is supplied, then applies it through UpdateStatus or
        /// counts a lost connection. type selects the endpoint and is passed on to UpdateStatus.
        /// </summary>
        public void PopulateStatus(StatusType type = StatusType.Slow, JObject jsonObject = null)
        {
            bool ret = false;

            // Skips the whole fetch while closing or while another call is still inside this
            // block; the notification at the end is still sent.
            if (!IsClosing && !InPopulateStatus)
            {
                InPopulateStatus = true;

                // The first call always uses Slow and caches the model checks; IsMultiFileType
                // simply follows Is831.
                if (FirstStatusUpdate == true)
                {
                    type = StatusType.Slow;
                    FirstStatusUpdate = false;

                    Is831 = meterModel.Is831();
                    Is831A = meterModel.Is831A();
                    Is831C = meterModel.Is831C();
                    IsHVM = meterModel.IsHVM();
                    IsHVM200 = meterModel.IsHVM200();
                    IsHVM100 = meterModel.IsHVM100();
                    IsMultiFileType = Is831;
                }

                try
                {
                    long before = 0;
                    long after = 0;
                    // A supplied jsonObject bypasses the network request and the timing, so only
                    // its Result field decides success.
                    if (jsonObject == null)
                    {
                        string endpoint = "";

                        if (StatusType.Slow == type)
                        {
                        endpoint = "/sdk?func=getPageStatus";
                        }
                        else
                        {
                        endpoint = "/sdk?func=getMinStatus";
                        }
                        before = Stopwatch.GetTimestamp();
                        ret = meterModel.PostCommandToHLD(IpAddress, Port, endpoint, "Success", out jsonObject);
                        after = Stopwatch.GetTimestamp();
                        // On Busy, sends /abort expecting "Aborted" and, only if that succeeds,
                        // repeats the status request once; a failed abort leaves ret false.
                        if (!ret && jsonObject != null && jsonObject["Result"] != null && (string)jsonObject["Result"] == "Busy")
                        {
                        ret = meterModel.PostCommandToHLD(IpAddress, Port, "/abort", "Aborted", out jsonObject);
                        if (ret)
                        {
                        ret = meterModel.PostCommandToHLD(IpAddress, Port, endpoint, "Success", out jsonObject);
                        }
                        }
                        PcTime = DateTime.Now;
                        //Calculate average response time:
                        if (after - before > 0L)
                        {
                        // The sum and average are in Stopwatch ticks. For example, replies of 300,
                        // 500 and 400 ticks give a sum of 1200, a count of 3 and an average of
                        // 400. A zero interval is skipped so the count stays unchanged.
                        lock (_timeLock)
                        {
                        CommandAverage = (CommandSum += (UInt64)(after - before))/(++CommandCount);
                        }
                        }
                    }
                    // Recomputes ret from the Result text, overriding PostCommandToHLD's return. A
                    // reply without Result keeps the earlier value, which for a supplied object is
                    // false.
                    if (jsonObject != null && jsonObject["Result"] != null)
                    {
                        ret = jsonObject["Result"].ToString().Contains("Success");
                    }
                    if (ret)
                    {
                        lastStatus = jsonObject;
                        UpdateStatus(type, jsonObject);
                    }
                    else
                    {
                        ++lostConnectionCounter;
                    }
                }
                catch (NullReferenceException eNRE)
                {
                    string msg = eNRE.Message;

                    LogFile.WriteLog(string.Format("Exception occurred in PopulateStatus().  Message: {0}", msg));
                }
                catch (Exception ex)
                {
                    ++lostConnectionCounter;
                    string msg = ex.Message;

                    LogFile.WriteLog(string.Format("Exception occurred in PopulateStatus().  Message: {0}", msg));
                }
                finally
                {
                    InPopulateStatus = false;
                }

                // Runs after the try, so the counter is examined even when an exception was
                // logged.
                CheckLostConnection();
                InPopulateStatus = false;
            }
            App.Messenger.NotifyColleagues("Update state of Ops buttons", "");
        }

        /// <summary>
        /// The status timer of a connected tab: a first pass at once, so the model flags are set
        /// before the tab's view is laid out, then one pass each period (the rate the meter's
        /// status stream is asked for) until the tab closes, skipped while SuspendStatus is set.
        /// </summary>
        public void StartStatusTimer()
        {
            // The first pass runs synchronously on the caller's thread, before the loop is
            // started.
            PopulateStatus();
            System.Threading.Tasks.Task.Run(async () =>
            {
                while (!IsClosing)
                {
                    // Waits 2000 ms on TCP/IP and 1000 ms otherwise. If the tab closes during the
                    // wait, PopulateStatus sees IsClosing and only sends its notification.
                    await System.Threading.Tasks.Task.Delay((ConnectionType == ConnectionTypes.TCPIP) ? 2000 : 1000);
                    if (!SuspendStatus)
                        PopulateStatus(statusTileSize);
                }
            });
        }
    }
}
