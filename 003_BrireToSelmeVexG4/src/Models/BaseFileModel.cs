/*
 * Loads, saves and hands off spreadsheet files for a file tab's WorkbookView, and copies edited
 * general-info cells back into a meter record. LoadSpreadsheet opens the workbook on a background
 * task, sets it on the view through the WPF dispatcher, and sends progress and tab-closing
 * messages through App.Messenger. A file too large to load can instead be passed to
 * LaunchExcelFile. SaveSpreadsheetAs asks for a destination and calls SaveSpreadsheetToFile, which
 * either writes the workbook or copies the source file. The save code and the cell-reading code
 * each hold the view's workbook lock for their whole run and release it in a finally block.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.G4.ViewModels;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using SpreadsheetGear;
using SpreadsheetGear.Windows.Controls;
using System;
using System.Linq;
using System.IO;


using System.Windows;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Globalization;

namespace BrireTo.SelmeVex.G4.Models
{
    public class BaseFileModel
    {
        /// <summary>
        /// Set to true by LoadSpreadsheet when an exception reaches its outer handler; within this
        /// class it is only set back to false by the constructor.
        /// </summary>
        public bool CloseDown;

        public BaseFileModel()
        {
            CloseDown = false;
        }

        /// <summary>
        /// Returns true without doing anything when the view is null. Otherwise it returns false
        /// when the background open threw and that failure was already shown. The await covers both
        /// the open and its continuation, so the workbook is on the view, or the failure is
        /// handled, before the method returns; only the delayed notification comes later.
        /// </summary>
        public async Task<bool> LoadSpreadsheet(WorkbookView dataViewSpreadSheet, string xlsxFileName)
        {
            var success = true;
            if (dataViewSpreadSheet != null)
            {
                try
                {
                    LogFile.WriteLog("Entering ImportFromExcel BaseFileModel.cs, line 36]");
                    LogFile.WriteLog($"stream = {xlsxFileName}, line 36]");
                    // Filled by the background task and read by the continuation; it stays null if
                    // the open threw.
                    IWorkbook tmpWorkbook = null;


                    await Task.Run(() =>
                    {
                        try
                        {
                            // Any path containing "xlsx" anywhere is opened from disk with
                            // current-culture parsing; any other name gets a new empty workbook,
                            // so the view still receives a workbook.
                            if(xlsxFileName.Contains("xlsx"))
                            {
                                tmpWorkbook = Factory.GetWorkbook(xlsxFileName, CultureInfo.CurrentCulture);
                            }
                            else
                            {
                                tmpWorkbook = Factory.GetWorkbook();
                            }

                            success = true;
                        }
                        catch (Exception ex) when (!(ex is OutOfMemoryException))
                        {
                            // Memory failures are excluded by the filter so they escape the task.
                            // There, task.Result rethrows them wrapped in an AggregateException,
                            // which the outer catch unwraps. Other failures are reported here and
                            // the tab is closed, and the false result makes the continuation do
                            // nothing.
                            MsgBox.Show(string.Format(Resources.GIDS_SPREADSHEET_FAILED_OPEN, ex.Message), Resources.GIDS_ERROR, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                            success = false;

                            App.Messenger.NotifyColleagues("Spreadsheet Has Completed Loading", xlsxFileName);

                            App.Messenger.NotifyColleagues("Close Active Tab Quietly", "Active");
                        }
                        return success;
                    }).ContinueWith((task) =>
                    {
                        // Only a successful open reaches the view; on false the failure branch has
                        // already notified the listeners.
                        if (task.Result)
                        {
                            // WorkbookView is a WPF control, so ActiveWorkbook is set on the UI
                            // thread. Invoke blocks this continuation until that is done, and any
                            // exception from the assignment is discarded.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                try
                                {
                                    if (tmpWorkbook != null)
                                    {
                                        dataViewSpreadSheet.ActiveWorkbook = tmpWorkbook;
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }));

                            // The completion message is sent once now and again three seconds
                            // later; the delayed task is not awaited, so the method can return
                            // before it fires.
                            if (!string.IsNullOrEmpty(xlsxFileName))
                            {
                                App.Messenger.NotifyColleagues("Spreadsheet Has Completed Loading", xlsxFileName);
                                App.Messenger.NotifyColleagues("Show the Delete Files From Meter Dialog", "");

                                //this must delayed to allow the spreadsheet time to load
                                Task.Delay(3000).ContinueWith(t =>
                                {
                                    App.Messenger.NotifyColleagues("Spreadsheet Has Completed Loading", xlsxFileName);
                                });
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    LogFile.WriteLog("Exception occurred during ImportFromExcel()" + ex.Message);
                    LogFile.WriteLog("Exception occurred during ImportFromExcel()\r\nMessage: " + ex.Message + "\n**StackTrace**\n" + ex.StackTrace);


                    // Set for any exception that reaches here, not only memory ones.
                    CloseDown = true;
                    // An out-of-memory error from the open arrives wrapped, so GetBaseException is
                    // needed to see it. The user may then open the file in its associated
                    // application instead, and the tab is closed either way.
                    if (ex.GetBaseException() is OutOfMemoryException)
                    {
                        LogFile.WriteLog("Could not load the xlsx file: " + xlsxFileName + ".");
                        var response = MsgBox.Show(Resources.GIDS_FILE_TOO_LARGE_OPEN_EXCEL, Resources.GIDS_FILE_TOO_LARGE,
                            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                        
                        if (response == MessageBoxResult.Yes)
                            LaunchExcelFile(xlsxFileName);

                        App.Messenger.NotifyColleagues("Spreadsheet Has Completed Loading", xlsxFileName);
                        App.Messenger.NotifyColleagues("Close Active Tab Quietly", "Active");
                    }                
                }
            }
            return success;
        }

        /// <summary>
        /// Hands the path to the shell (UseShellExecute), so the application associated with the
        /// file's extension opens it. The start is queued on the dispatcher and run on a separate
        /// task, so the caller does not wait for it.
        /// </summary>
        public void LaunchExcelFile(string xlsxFileName)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            { 
                var tmpPerJob = Task.Factory.StartNew(() =>
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = xlsxFileName,
                        UseShellExecute = true,
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Normal,
                    };
                    new Process { StartInfo = startInfo }.Start();
                });
            }));
        }

        //SAVE FILE to source in case user doesn't choose a name.
        public bool SaveSpreadsheetToFile(WorkbookView dataViewSpreadSheet, string sourcePath, string destPath)
        {
            // True when the workbook was written, copied or left as it is; false after any
            // exception, which is shown to the user here. The view's lock is taken before the
            // workbook is first touched.
            var saved = true;
            dataViewSpreadSheet.GetLock();
            try
            {
                // A modified workbook is always written to destPath in .xlsx format, even when
                // destPath is the source itself.
                if (dataViewSpreadSheet.ActiveWorkbook.IsModified)
                {
                    dataViewSpreadSheet.ActiveWorkbook.SaveAs(destPath, FileFormat.OpenXMLWorkbook);
                }
                // An unmodified workbook saved onto its own file is left as it is.
                else if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
                {
                    // File.Copy without the overwrite flag throws when the target exists, so an
                    // existing destination is deleted first. Example: for source C:\a\b.xlsx and
                    // destination c:\A\B.XLSX the full paths match when case is ignored, so
                    // nothing is copied.
                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }
                    File.Copy(sourcePath, destPath);
                }
            }
            catch (Exception ex)
            {
                // The failure is classified by the exception's message text, so only messages
                // containing these exact phrases get the specific dialogs; everything else gets
                // the general one.
                if (ex.Message.Contains("is being used by another process"))
                {
                    MsgBox.Show(Resources.GIDS_SPREADSHEET_ALREADY_OPEN, Resources.GIDS_FAILED_TO_SAVE, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }
                else if (ex.Message.Contains("already exists"))

                {
                    MsgBox.Show(Resources.GIDS_SPREADSHEET_CANT_DELETE, Resources.GIDS_FAILED_TO_SAVE, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);
                }
                else
                {
                    MsgBox.Show(string.Format(Resources.GIDS_SPREADSHEET_ERROR_DURING_SAVE, ex.Message), Resources.GIDS_FAILED_TO_SAVE,
                        MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, WindowStyle.None, MsgBox.DontShowList.ShowAlways);

                    // This comparison is on the raw strings, not on full paths as above; when they
                    // differ, the destination file is deleted.
                    if (!string.Equals(destPath, sourcePath, StringComparison.OrdinalIgnoreCase))
                        File.Delete(destPath);
                }
                saved = false;
            }
            finally
            {
                // Released even when the save throws, so later holders of the lock are not
                // blocked.
                dataViewSpreadSheet.ReleaseLock();
            }

            return saved;
        }

        /// <summary>
        /// The "Save As..." of a file tab's spreadsheet: asks where, then saves there (a failure
        /// is shown by SaveSpreadsheetToFile).
        /// </summary>
        public void SaveSpreadsheetAs(WorkbookView dataViewSpreadSheet, string sourcePath, Window owner)
        {
            // The dialog offers only .xlsx, starts in App.DefXlsFilePath and is prefilled with the
            // source's file name.
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = Path.GetFileName(sourcePath),
                InitialDirectory = App.DefXlsFilePath
            };
            // ShowDialog returns a nullable bool; only an explicit true saves, so cancelling
            // leaves everything unchanged.
            if (dlg.ShowDialog(owner) == true)
            {
                SaveSpreadsheetToFile(dataViewSpreadSheet, sourcePath, dlg.FileName);
            }
        }

        /// <summary>
        /// Copies the General info values typed into column B of the active worksheet back into the
        /// record and its metadata. Each field's row comes from the record, so a UserRow of 7 reads
        /// cell B7. A value is taken only when the cell is non-empty and differs, so clearing a
        /// cell never clears the stored value, and IsModified is set only if something changed.
        /// </summary>
        public void SlmGeneralInfoUpdater(WorkbookView wbView, SlmRecord slmRec)
        {
            try
            {
                wbView.GetLock();
                // A missing block is created first so the assignments below have a target.
                if (slmRec.MetaRec.GeneralBlock is null)
                {
                    slmRec.MetaRec.GeneralBlock = new LDCommon.MetaData.GeneralMetaBlock();
                }
                var cells = wbView.ActiveWorksheet.Cells;

                string cellValue = cells["B" + slmRec.UserRow].Text;
                if ((slmRec.User != cellValue) && (!string.IsNullOrEmpty(cellValue)))
                {
                    slmRec.User = cellValue;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.User = slmRec.User;
                    slmRec.MetaRec.IsModified = true;
                }

                cellValue = cells["B" + slmRec.LocationRow].Text;
                if ((slmRec.Location != cellValue) && (!string.IsNullOrEmpty(cellValue)))
                {
                    slmRec.Location = cellValue;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.Location = slmRec.Location;
                    slmRec.MetaRec.IsModified = true;
                }

                cellValue = cells["B" + slmRec.JobDescriptionRow].Text;
                if ((slmRec.JobDescription != cellValue) && (!string.IsNullOrEmpty(cellValue)))
                {
                    slmRec.JobDescription = cellValue;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.JobDescription = slmRec.JobDescription;
                    slmRec.MetaRec.IsModified = true;
                }
                cellValue = cells["B" + slmRec.NoteRow].Text;
                if ((slmRec.Note != cellValue) && (!string.IsNullOrEmpty(cellValue)))
                {
                    slmRec.Note = cellValue;
                    slmRec.MetaRec.GeneralBlock.GeneralInfo.Note = slmRec.Note;
                    slmRec.MetaRec.IsModified = true;
                }
            }
            finally
            {
                wbView.ReleaseLock();
            }
        }


    }
}
