/*
 * Drives a meter view model's data-file workflow and screen grabber: progress reporting for file
 * download and translation, deleting files on the meter, filtering status items by meter type,
 * capturing the meter display, and building the paged data-file list. Most work runs off the UI
 * thread, so every change to bound properties or to MeasDataFileList is queued to the WPF
 * dispatcher with BeginInvoke, and the caller does not wait for it. Listing a file set is a
 * three-step task chain: ask the meter to start building its list, poll until it reports ready,
 * then fetch one page and parse it. CleanUpDataFileListing is the shared exit that clears the busy
 * flags (inGettingListing, IsQueryingFileList, SuspendStatus) that GetDataFileListing sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CefSharp.Wpf;
using BrireTo.SelmeVex.G4.Core;
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Models;
using Newtonsoft.Json.Linq;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Utilities;
using BrireTo.SelmeVex.G4.Views;
using SrcLoc = System.Runtime.CompilerServices.CallerLineNumberAttribute;
using Microsoft.Win32;
using System.Text;
using Resx = BrireTo.SelmeVex.LDCommon.Properties.Resources;
using RC = BrireTo.SelmeVex.LDCommon.RC;
using Size = System.Drawing.Size;
using Point = System.Windows.Point;

namespace BrireTo.SelmeVex.G4.ViewModels
{
    public partial class MeterViewModel : BaseViewModel
    {
        #region public methods
        /// <summary>
        /// Queues the completion label, a full 100% bar and a message pump on the dispatcher at the
        /// same priority, so they run in that order, then blocks the calling thread for one second
        /// so the finished state stays visible before later work.
        /// </summary>
        public void FinalizeProgressBars()
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                AllFilesProgressBarLabel = string.Format(Resx.GIDS_COMPLETED_DOWNLOADING_SELECTED_FILES);
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                ProgressAllFiles = 100;
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                MessagePump.DoEvents();
            });

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Reports translation progress for file number fileCnt out of numFilesToTranslate; the
        /// overall bar shows how many files are already done, not the one now in progress.
        /// </summary>
        public void UpdateTranslateProgressBar(string fileName, int fileCnt, int numFilesToTranslate)
        {
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                AllFilesProgressBarLabel = string.Format(Resx.GIDS_TRANSLATING_DOWNLOADED_FILES, fileCnt, numFilesToTranslate);
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                SingleFileProgressBarLabel = string.Format(Resx.GIDS_TRANSLATING_FILE);
            });

            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                // Example: fileCnt 3 of 4 gives (2 / 4) * 100 = 50, and fileCnt 1 gives 0. Float
                // division keeps the fraction before the result is truncated to an int.
                ProgressAllFiles = (int)(((float)(fileCnt - 1) / (float)numFilesToTranslate) * 100);
            });


        }

        /// <summary>
        /// After a download, marks every successfully downloaded file for deletion on the meter and
        /// may ask the user to delete them. The flags are changed before any prompt, so a later
        /// download pass does not count these files as successes again.
        /// </summary>
        public void CheckFileDownloadSuccess(string prependedMsg = "")
        {
            bool success = true;

            // Stays true until at least one downloaded file is found, which decides whether a
            // prompt is needed at all.
            bool notSucceeded = true;
            string msg = Lang.Get("GIDS_DELETE_SUCCESSFULLY_DOWNLOADED_FILES", App.DefLdbinFilePath);
            msg += Environment.NewLine;

            if (!string.IsNullOrEmpty(prependedMsg))
            {
                msg = prependedMsg + System.Environment.NewLine + msg;
            }

            foreach (DataFileInfo file in MeasDataFileList.Where(file => file.DownloadSucceeded))
            {
                file.DownloadSucceeded = false;
                file.TranslateSucceeded = false;
                file.MarkedForDelete = true;
                file.MarkedForDownload = false;
                msg = msg + System.Environment.NewLine + "   " + file.FileName + "." + file.Extension;
                notSucceeded = false;
            }

            msg += Environment.NewLine;


            if (notSucceeded == false) //we have a file or files downloaded
            {
                MessageBoxResult result = MessageBoxResult.No;
                // The prompt appears only when the registry option PromptToDeleteFiles reads
                // "true" in any letter case and the meter is not an HVM100. Otherwise the files
                // stay marked for delete and nothing is removed.
                if (RegistryAccess.Get<string>("Options", "PromptToDeleteFiles", "false").ToLower() == "true" && this.IsHVM100 == false)
                {
                    // The dialog and the deletes run later on the UI thread, so this method
                    // returns before the user answers.
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                     {
                         result = MsgBox.Show(msg, Resx.GIDS_HDR_DELETE_FILES, MessageBoxButton.YesNo,
                             MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None,
                             MsgBox.DontShowList.ShowAlways);
                         if (result == MessageBoxResult.Yes)
                         {
                             RefreshFileListPending = true;
                             foreach (DataFileInfo file in MeasDataFileList.Where(file => file.MarkedForDelete))
                             {
                                 try
                                 {
                                     // The file suffix depends on the mode: ".s", ".f", ".r" or
                                     // ".a", the file's own extension for HVM archives, and none
                                     // for any other mode. A thrown exception counts as a failed
                                     // delete.
                                     success = meterModel
                                         .PostCommandToHLD(IpAddress, Port,
                                             string.Format("/sdk?func=deleteDataFile&filename={0}{1}", file.FileName,
                                                 (((file.Mode == InstrumentMode.Spectrum) ? ".s" :
                                                 (file.Mode == InstrumentMode.Fft) ? ".f" :
                                                 (file.Mode == InstrumentMode.Run) ? ".r" :
                                                 (file.Mode == InstrumentMode.Huddle) ? ".a" :
                                                 (file.Mode == InstrumentMode.HvmArchive) ? "." + file.Extension :
                                                     string.Empty))), "Success",
                                             out var fileList);
                                 }
                                 catch (Exception ex)
                                 {
                                     success = false;
                                 }
                             }
                             if (!success)
                             {
                                 MsgBox.Show(Resx.GIDS_SOME_OR_ALL_FILES_NOT_DELETED, Resx.GIDS_WARNING,
                                     MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None,
                                     MsgBox.DontShowList.ShowAlways);
                             }

                             // Reloads the listing so removed files drop out of MeasDataFileList.
                             RefreshDataFileList();
                         }
                         else //don't delete
                         {
                             // On No, clears the delete marks so these files are not picked up by
                             // a later delete pass.
                             foreach (DataFileInfo file in MeasDataFileList.Where(file => file.MarkedForDelete))
                             {
                                 file.MarkedForDelete = false;
                             }
                         }
                     });
                }
            }
        }

        /// <summary>
        /// Confirms with the user and then deletes files in one of three ways by meter type. The
        /// returned task yields an empty MultiResult for HVM100, for 831C and when the user
        /// declines. For other meters it carries the result of deleting each selected file.
        /// </summary>
        public Task<TaskUtility.MultiResult<DataFileInfo>> DeleteFiles()
        {
            if (IsHVM100 && MsgBox.Show(Resx.GIDS_Delete_All_Files, Resx.GIDS_DELETE_ALL, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
            {
                // SuspendStatus is held while deleting. The HVM100 path blocks the caller with
                // Wait until the meter has deleted every file.
                SuspendStatus = true;
                DeleteAllDataFiles().Wait();
                SuspendStatus = false;
                return Task.Factory.StartNew(() => new TaskUtility.MultiResult<DataFileInfo>());
            }
            else if (!IsHVM100 && MsgBox.Show(Resx.GIDS_DELETE_FILES, Resx.GIDS_HDR_DELETE_FILES, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways) == MessageBoxResult.Yes)
            {
                SuspendStatus = true;
                var list = MeasDataFileList.Where(file => file.IsSelected);
                if(Is831C)
                {
                    // The 831C path deletes every selected file in one request whose JSON body
                    // lists each name with extension and a file-system code: 3 for USB, 2
                    // otherwise.
                    StringBuilder requestBody = new StringBuilder();
                    requestBody.Append("{\"files\":[");
                    foreach (var file in list)
                    {
                        requestBody.Append(string.Format("{{\"name\":\"{0}.{1}\",\"fs\":{2}}},", file.FileName, file.Extension, file.OnUSB ? 3 : 2));
                    }
                    // Removes the comma left after the last entry before the array is closed.
                    requestBody.Remove(requestBody.Length - 1, 1);
                    requestBody.Append("]}");
                    this.meterModel.PostCommandToHLD("/sdk?func=filecmd&cmd=12", Encoding.UTF8.GetBytes(requestBody.ToString()), "Success", out var array);
                    SuspendStatus = false;
                    return Task.Factory.StartNew(() => new TaskUtility.MultiResult<DataFileInfo>());
                }
                // Other meters delete the selected files one at a time and stop at the first
                // failure. Always resets SuspendStatus whether the chain succeeds or fails.
                var files = TaskUtility.Chain(list, file => DeleteFile(file), TaskUtility.ExitCriteria.FirstFail);
                return TaskUtility.Always(files, () => SuspendStatus = false);
            }
            else
            {
                return Task.Factory.StartNew(() => new TaskUtility.MultiResult<DataFileInfo>());
            }
        }

        /// <summary>
        /// Deletes one file through the "filecmd" SDK call with cmd 3, using the file's index and
        /// fs 1 for USB or 0 otherwise. The suffix follows the mode, as in
        /// CheckFileDownloadSuccess, and AudioOnlyHvm200 also uses the file's own extension.
        /// </summary>
        private Task DeleteFile(DataFileInfo file)
        {
            string extension = string.Empty;
            switch (file.Mode)
            {
                case InstrumentMode.Spectrum:
                    extension = ".s";
                    break;
                case InstrumentMode.Fft:
                    extension = ".f";
                    break;
                case InstrumentMode.Run:
                    extension = ".r";
                    break;
                case InstrumentMode.Huddle:
                    extension = ".a";
                    break;
                case InstrumentMode.HvmArchive:
                    extension = "." + file.Extension;
                    break;
                case InstrumentMode.AudioOnlyHvm200:
                    extension = "." + file.Extension;
                    break;
                default:
                    break;
            }
            return TaskUtility.Catch<Exception>(meterModel.CallSdk("filecmd", new LDArgs() { { "fn", file.FileName + extension }, { "fs", file.OnUSB ? 1 : 0 }, { "cmd", 3 }, { "index", file.Index } }, true),
                (err) => 
                {
                    var ioErr = err as LDException;
                    if(ioErr != null && ioErr.Error == RC.OwInUseByServer)
                    {
                        MsgBox.Show(Resx.GIDS_CLOSE_DATA_EXPLORER);
                    }
                    else
                    {
                        MsgBox.Show(Resx.GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE);
                    }
                    throw err;
                });
        }

        /// <summary>
        /// Asks the meter to delete all its data files, with the same error messages and rethrow as
        /// DeleteFile.
        /// </summary>
        private Task DeleteAllDataFiles()
        {
            return TaskUtility.Catch<Exception>(meterModel.CallSdk("deleteAllDataFiles", null, true),
                (err) =>
                {
                    var ioErr = err as LDException;
                    if (ioErr != null && ioErr.Error == RC.OwInUseByServer)
                    {
                        MsgBox.Show(Resx.GIDS_CLOSE_DATA_EXPLORER);
                    }
                    else
                    {
                        MsgBox.Show(Resx.GIDS_FAILED_TO_DELETE_DOWNLOADED_FILE);
                    }
                    throw err;
                });
        }

        /// <summary>
        /// Refills the given status list from the master status list, keeping only the items that
        /// apply to the connected meter. A null list is left alone. A meter that matches none of
        /// the type checks ends up with an empty list.
        /// </summary>
        public void LoadStatusList(ObservableCollection<SlmStatusItem> list, StatusType size)
        {
            if (list != null)
            {
                list.Clear();
                try
                {
                    foreach (SlmStatusItem item in MainWindow.MasterStatusObjectList.StatusComponentList)
                    {
                        if (meterModel.Is831() || meterModel.IsLxT() || meterModel.IsLxTSE())
                        {
                            // 831, LxT and LxT SE meters show every item. The one exception is
                            // INT_ET_FW_VER, which is kept only over a TCP/IP connection.
                            if (ConnectionType == ConnectionTypes.TCPIP
                                || item.ItemID != SlmStatusItem.ID.INT_ET_FW_VER)
                            {
                                list.Add(item);
                            }
                        }
                        else if (meterModel.IsHVM())
                        {
                            // HVM meters drop the firmware, preamp and USB voltage items.
                            // EXT_VOLTAGE is dropped only on an HVM200, so other HVM models keep
                            // it.
                            if (item.ItemID == SlmStatusItem.ID.INT_ET_FW_VER
                                || item.ItemID == SlmStatusItem.ID.PREAMP
                                || item.ItemID == SlmStatusItem.ID.PREAMP_DEWPOINT
                                || item.ItemID == SlmStatusItem.ID.PREAMP_RELHUMIDITY
                                || item.ItemID == SlmStatusItem.ID.PREAMP_SERNUM
                                || item.ItemID == SlmStatusItem.ID.PREAMP_TEMPERATURE
                                || item.ItemID == SlmStatusItem.ID.USB_VOLTAGE
                                || (item.ItemID == SlmStatusItem.ID.EXT_VOLTAGE
                                    && meterModel.IsHVM200()))
                            {
                                continue;
                            }
                            else
                            {
                                list.Add(item);
                            }
                        }

                    }
                }
                catch (Exception)
                {
                }
            }
        }

        #region ScreenCapture Methods
        /// <summary>
        /// Copies a screen region of regionSize into a new bitmap at destX, destY. The source is
        /// read 4 pixels to the right of sourceX, so a view at screen x 100 is copied from x 104.
        /// </summary>
        Bitmap CaptureScreen(int sourceX, int sourceY, int destX, int destY, Size regionSize)
        {
            Bitmap bmp = new Bitmap(regionSize.Width, regionSize.Height);
            Graphics.FromImage(bmp).CopyFromScreen(sourceX + 4, sourceY, destX, destY, regionSize);
            return bmp;
        }

        /// <summary>
        /// Puts the current meter image on the clipboard under the "Bitmap" format. A null image
        /// leaves the clipboard unchanged, and any exception is reported to the user and logged.
        /// </summary>
        public void OnScreenGrabberCopyCommand()
        {
            try
            {
                Bitmap meterImage = GetScreenCapture();
                if (meterImage != null)
                    Clipboard.SetData("Bitmap", meterImage);
            }
            catch (Exception ex)
            {
                MsgBox.Show("Error trying to get image from meter.");
                LogFile.WriteLog(ex.Message);
            }
        }


        /// <summary>
        /// 831A and LxT meters supply their display image over the network, using the session
        /// cookie. Every other meter is captured from the pixels of the embedded web view on
        /// screen, so that view must be visible and uncovered.
        /// </summary>
        public Bitmap GetScreenCapture()
        {
            Bitmap meterImage = null;
            if (meterModel.Is831A() || meterModel.IsLxT())
            {
                meterImage = ImageCrop.GetSGImage(this.IpAddress, Port, meterModel.SessionCookie);
            }
            else
            {
                // PointToScreen of the origin gives the view's top-left corner in screen
                // coordinates. The view's actual size is truncated to whole pixels.
                Point p = vmScreengrabberWebView.PointToScreen(new Point());
                Size regionSize = new Size((int)vmScreengrabberWebView.ActualWidth,
                    (int)vmScreengrabberWebView.ActualHeight);
                meterImage = CaptureScreen((int)p.X, (int)p.Y, 0, 0, regionSize);
            }
            return meterImage;
        }

        /// <summary>
        /// Saves the meter image to a user-chosen .bmp path. Nothing happens if the dialog is
        /// cancelled.
        /// </summary>
        public void OnScreenGrabberSaveCommand()
        {
            SaveFileDialog sfd = new SaveFileDialog
            {
                AddExtension = true,
                Filter = "Bitmap (*.bmp)|*.bmp"
            };

            bool? result = sfd.ShowDialog();
            if (result == true)
            {
                try
                {
                    string strFilename = "ScreenGrabber.bmp";
                    string sourceFile = null;
                    strFilename = sfd.FileName;
                    // Pumps messages for half a second so the closed dialog disappears and the
                    // view repaints before a screen-copy capture reads its pixels.
                    @LDCommon.Utilities.MessagePump.SleepWithPump(500);
                    Bitmap meterImage = GetScreenCapture();
                    // A null capture throws here and ends in the failure message below.
                    meterImage.Save(strFilename);
                    LDCommon.Utilities.ConsoleHelper.WriteLine("Successfully saved the screen capture File \"{0}\" from \"{1}\"", strFilename, sourceFile);
                }
                catch (Exception ex)
                {
                    MsgBox.Show("Failed to save screen to file.");
                    LogFile.WriteLog(ex.Message);
                }
            }
        }
        #endregion

        #endregion


        #region member methods
        /// <summary>
        /// Shared exit of the file-listing flow. It can run more than once for one listing, because
        /// GetFileList calls it and a faulted chain calls it again.
        /// </summary>
        private void CleanUpDataFileListing()
        {
            // Waits one second while pumping messages, then resets the listing state on the UI
            // thread.
            LDCommon.Utilities.MessagePump.SleepWithPump(1000);
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
                {
                    EnableDataMgrButtons = true;
                    // A meter left in the Store state is shown as Stop once the listing ends.
                    if (meterOperationState == StateButtons.Store) meterOperationState = StateButtons.Stop;
                    SuspendStatus = false;
                    RefreshFileListPending = false;
                    inGettingListing = false;
                    IsQueryingFileList = false;
                    // A time sync requested while the list was loading is carried out now that the
                    // meter is free.
                    if (TimeSyncRequested) //we are cleaning up getting a file list
                    {
                        TimeSyncRequested = false;
                        SetMeterTime(null);
                    }
                }
            );
        }

        /// <summary>
        /// Starts an asynchronous listing of the meter's data files. It returns at once if a
        /// listing is already running or an upgrade is in progress, so calls cannot overlap.
        /// </summary>
        private void GetDataFileListing()
        {
            JObject fileList = null;
            if (inGettingListing || this.upgrading) { return; }
            if (SuspendStatus == false)
            {
                SuspendStatus = true;
            }

            inGettingListing = true;
            IsQueryingFileList = true;

            MessagePump.SleepWithPump(100);

            try
            {
                // The task is created without starting, and the continuation chain is attached
                // before Start.
                var startBuildingFilesListTask = new Task<bool>(() => StartBuildingFileList(out fileList));


                // Each step passes an error flag to the next. If a step throws, reading t.Result
                // rethrows and faults the next step. The last continuation runs cleanup only when
                // the chain ends faulted.
                startBuildingFilesListTask.ContinueWith<bool>(t => CheckIfFileListReady(t.Result))
                                          .ContinueWith<bool>(t => GetFileList(t.Result))
                                          .ContinueWith(t => CleanUpDataFileListing(), TaskContinuationOptions.OnlyOnFaulted);


                startBuildingFilesListTask.Start();
            }
            catch (AggregateException err)
            {
                CleanUpDataFileListing();
                throw new Exception(err.Message);
            }
        }

        /// <summary>
        /// Asks the meter to begin building its file list, using path level 2 for 831C and 0
        /// otherwise. Returns true on failure, the reverse of PostCommandToHLD.
        /// </summary>
        public static bool StartBuildingFileList(MeterModel model, out JObject fileList)
        {
            int pathLevel = 0; // most meters
            if (model.Is831C()) { pathLevel = 2; } // 831-C (HVM200 and HVM100)
            Boolean parseError = !model.PostCommandToHLD(model.IpAddress, model.DownloadPort,
                                                         "/sdk?func=startfilelistbuild&dpath=" + pathLevel,
                                                         "Success", out fileList);
            return parseError;
        }

        private bool StartBuildingFileList(out JObject fileList)
        {
            return StartBuildingFileList(this.meterModel, out fileList);
        }

        /// <summary>
        /// Polls the meter once per second until it reports the file list ready and returns true on
        /// error. A prior error is passed straight through. isClosing is passed by ref, so each
        /// loop pass reads the owner's live field and can stop early when it is closing.
        /// </summary>
        public static bool CheckIfFileListReady(BrireTo.SelmeVex.G4.Models.MeterModel model, ref bool isClosing, bool prevTaskErred)
        {
            bool parseError = prevTaskErred;

            if (!parseError)
            {
                // Example: 30 unready polls take the budget from 30000 to 0. At that point the
                // user is asked whether to keep waiting, and Yes allows 120 more polls.
                int timeoutInMS = 30000; // 30 seconds
                JObject fileList = null;
                bool isFileListReady = false;
                while (!isFileListReady && timeoutInMS > 0)
                {
                    if (isClosing)
                    {
                        break;
                    }
                    if (model.PostCommandToHLD(model.IpAddress, model.DownloadPort,
                                                                  "/sdk?func=queryfileliststatus", "Success", out fileList))
                    {
                        // The list is ready only when Progress.ReturnValue equals the marker
                        // string the code checks for. Any other reply counts as one more second of
                        // waiting.
                        if (fileList != null && fileList["Progress"] != null && fileList["Progress"]["ReturnValue"] != null && (string)fileList["Progress"]["ReturnValue"] == "2468")
                        {
                            isFileListReady = true;
                        }
                        else
                        {
                            timeoutInMS -= 1000; //we are checking once per second, so subtract 1 second in milliseconds
                            if (timeoutInMS == 0)
                            {
                                if (MsgBox.Show(Resx.GIDS_ObtainingFileListTakingTooLong, Resx.GIDS_ObtainingFileListTitle
                                    , MessageBoxButton.YesNo, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None) == MessageBoxResult.Yes)
                                {
                                    timeoutInMS = 120000;
                                }
                            }
                            LDCommon.Utilities.MessagePump.SleepWithPump(1000);
                        }
                    }
                    else
                    {
                        // A failed request also uses up one second but never raises the prompt.
                        timeoutInMS -= 1000;
                        LDCommon.Utilities.MessagePump.SleepWithPump(1000);
                    }
                }
                // A budget of exactly 0 means the wait ran out or the user declined to extend it,
                // so the listing is treated as failed.
                if (timeoutInMS == 0)
                {
                    parseError = true;
                }
                // give time for the file list to be built
                LDCommon.Utilities.MessagePump.SleepWithPump(200);
            }

            return parseError;
        }

        /// <summary>
        /// Instance wrapper that hands the static poller this view model's meter and its closing
        /// flag.
        /// </summary>
        private bool CheckIfFileListReady(bool prevTaskErred)
        {
            return CheckIfFileListReady(this.meterModel, ref this._isClosing, prevTaskErred);
        }

        /// <summary>
        /// Fetches one page of the data-file list and fills MeasDataFileList from it. It is skipped
        /// when an earlier step failed, and it returns true on error.
        /// </summary>
        private bool GetFileList(bool prevTaskErred)
        {
            JObject fileList = null;
            bool parseError = prevTaskErred;
            if (!parseError)
            {
                // The page start index is (page - 1) * page size: page 3 with a size of 50 asks
                // for entries 100 to 149.
                parseError = !meterModel.PostCommandToHLD(IpAddress, Port,
                                            $"/sdk?func=getDataFileList&sindex={(this._currentPageNum - 1) * FileListPageSize}&count={FileListPageSize}",
                                            "DataFiles", out fileList);

                if (!parseError && fileList != null && fileList["DataFiles"] != null)
                {
                    try
                    {
                        Application.Current.Dispatcher.BeginInvoke(
                            DispatcherPriority.Normal, (Action)delegate
                            {
                                // The clear is queued to the UI thread before the parse, so the
                                // old entries are removed ahead of the UI work the parse queues.
                                MeasDataFileList.Clear();
                            });

                        ParseFileListings(fileList);
                    }
                    catch (Exception ex)
                    {
                        parseError = true;
                    }
                    finally
                    {
                        // Busy flags are cleared whether or not parsing threw.
                        inGettingListing = false;
                        IsQueryingFileList = false;
                    }
                }
                else
                {
                    parseError = true;
                }

                // On failure, the user is told unless the window is closing. While mHLDProcess is
                // set, the method also throws, which faults the task and runs cleanup a second
                // time.
                if (parseError)
                {
                    if (!this.IsClosing)
                    {
                        MsgBox.Show(Resx.GIDS_READ_FILE_LIST_ERROR, Resx.GIDS_INFO, MessageBoxButton.OK,
                        MessageBoxImage.None);
                    }
                    CleanUpDataFileListing();
                    if (this.mHLDProcess != null)
                    {
                        throw new Exception("Error getting file list: " + fileList["Result"]);
                    }
                    return parseError;
                }

                Application.Current.Dispatcher.BeginInvoke(
                    DispatcherPriority.Normal, (Action)delegate
                    {
                        // The sort is queued after the parse so it orders the newly loaded entries
                        // by DateTime.
                        MeasDataFileList.Sort(li => li.DateTime, true);
                    });
            }
            // Runs on success and also when an earlier step reported an error, so the busy flags
            // are always cleared.
            CleanUpDataFileListing();

            return parseError;
        }

        #endregion
    }
}
