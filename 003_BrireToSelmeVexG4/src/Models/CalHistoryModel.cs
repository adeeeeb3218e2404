/*
 * Keeps the calibration history in memory and stores it as an XML file in the application's
 * history folder. The constructor makes sure the folder exists and then turns LogPath into the
 * file path. LoadLogFile reads the file, recomputes deviations and drops invalid entries.
 * AddUniqueHistory appends validated entries and rewrites the whole file through SaveLogFile. If
 * the file cannot be read, or some entries fail validation, ReportErrorWithCalHistFile archives
 * the file under a new name, rewrites what remains and shows a notice three seconds later on the
 * UI thread. CalculateDeviations changes the Calibration entries in place.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Core;
using BrireTo.SelmeVex.LDCommon.Legacy;
using BrireTo.SelmeVex.LDCommon.Properties;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace BrireTo.SelmeVex.G4.Models
{
    public class CalHistoryModel
    {
        /// <summary>
        /// Holds only the folder path until the constructor appends the file name; after that it is
        /// the full XML file path used by every read, write and archive.
        /// </summary>
        private string _logPath = String.Empty;
        public string LogPath
        {
            get { return _logPath; }
            set { _logPath = value; }
        }

        /// <summary>
        /// Starts empty, so a save before any load or add writes nothing; a successful LoadLogFile
        /// replaces the whole instance.
        /// </summary>
        private CalibrationHistory _calHistories = new CalibrationHistory();
        public CalibrationHistory CalHistories
        {
            get { return _calHistories; }
            set { _calHistories = value; }
        }

        public CalHistoryModel()
        {
            LogPath = App.DefCalHistoryLogFilePath;
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }
            LogPath = Path.Combine(LogPath, @"CalibrationHistoryLog.xml");
        }

        internal void LoadLogFile()
        {
            try
            {
                XmlSerializer deserializer = new XmlSerializer(typeof(CalibrationHistory));
                if (deserializer != null)
                {
                    if (!String.IsNullOrEmpty(LogPath))
                    {
                        // OpenOrCreate leaves a new empty file when none exists, so a first run
                        // passes the length check with no error and keeps an empty history.
                        using (FileStream myFileStream = new FileStream(LogPath, FileMode.OpenOrCreate))
                        {
                            if (myFileStream.Length > 0)
                            {
                                using (XmlTextReader reader = new XmlTextReader(myFileStream))
                                {
                                    // With no resolver, the reader does not fetch DTDs or external
                                    // entities named in the file.
                                    reader.XmlResolver = null;
                                    // If the root element is not a CalibrationHistory, the
                                    // in-memory list stays unchanged and no error is reported.
                                    if (deserializer.CanDeserialize(reader))
                                    {
                                        _calHistories = (CalibrationHistory)deserializer.Deserialize(reader);
                                        // Redo calculations in case Calibrator Compensation changed.
                                        CalculateDeviations();
                                    }
                                }
                            }
                        }
                        // Runs after the stream is disposed, so an archive step triggered here can
                        // copy or move the file; for an empty or unrecognised file it finds
                        // nothing to remove.
                        ValidateCalHistoryData();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from reading or validating moves the file aside rather than
                // copying it; the using blocks have already closed the stream, so the move can go
                // ahead.
                string msg = Resources.GIDS_calHistoryFileCorrupt;
                ReportErrorWithCalHistFile(msg, false);

                msg = ex.Message;
                LogFile.WriteLog("LoadLogFIle() - unknown error reading calibration history log file: " + msg);
            }
        }

        /// <summary>
        /// With copy true and entries remaining, the original file stays in place until
        /// SaveLogFile overwrites it with them. Otherwise, it is moved away.
        /// </summary>
        private void ReportErrorWithCalHistFile(string msg, bool copy = false)
        {
            // If we can't parse the file, preserve it - rename and start over.
            string newFileName = ArchiveFile(LogPath, copy && CalHistories.Count > 0);

            // The archive name is appended so the user can find the preserved file.
            string dlgMsg = msg + Environment.NewLine + Environment.NewLine + newFileName;

            // Rewrites the log from memory after archiving; with an empty history nothing is
            // written, so after a move no file exists at the path until the next add.
            SaveLogFile();

            Timer dlgTimer = null;
            // A one-shot timer fires once after 3000 ms and then disposes itself; the dialog is
            // sent to the UI dispatcher because timer callbacks run on a thread-pool thread.
            dlgTimer = new Timer(obj =>
            {
                Application.Current.Dispatcher.Invoke(() => MsgBox.Show(dlgMsg, 
                    Resources.GIDS_INFO, MessageBoxButton.OK, MessageBoxImage.Information));
                dlgTimer.Dispose();
            }, null, 3000, System.Threading.Timeout.Infinite);
        }

        internal void SaveLogFile()
        {
            // An empty history is never written, so the existing file, or its absence, is left as
            // it is.
            if (CalHistories.Count > 0)
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(CalibrationHistory));
                    if (serializer != null)
                    {
                        try
                        {
                            // FileMode.Create truncates, so each save replaces the file with the
                            // full current list.
                            using (FileStream myFileStream = new FileStream(LogPath, FileMode.Create))
                            {
                                serializer.Serialize(myFileStream, _calHistories);
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            string msg = ex.InnerException.Message;
                            Application.Current.Dispatcher.Invoke(() => MessageBox.Show(string.Format("Error writing calibration history log file.\n\nException: {0}", msg)));
                            LogFile.WriteLog("Error writing calibration history log file:" + msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Application.Current.Dispatcher.Invoke(() => MessageBox.Show(string.Format("LoadLogFIle() - unknown error writing calibration history log file.\n\nException: {0}", msg)));
                    LogFile.WriteLog("LoadLogFIle() - unknown error writing calibration history log file: " + msg);
                }
            }
        }

        /// <summary>
        /// Returns false when cal already matches an entry by the == operator or fails
        /// ValidateCalHistoryEntry. Otherwise it adds cal, optionally recomputes every deviation
        /// and saves the file at once. Passing false lets a caller add several entries and run
        /// CalculateDeviations once, though each add still writes the file.
        /// </summary>
        public bool AddUniqueHistory(Calibration cal, bool calcDeviations = true)
        {
            bool success = true;
            foreach (Calibration c in CalHistories)
            {
                if (cal == c)
                {
                    success = false;
                    break;
                }
            }

            if (success)
            {
                if (ValidateCalHistoryEntry(cal))
                {
                    CalHistories.Add(cal);
                    if (calcDeviations)
                    {
                        CalculateDeviations();
                    }
                    SaveLogFile();
                }
                else
                {
                    success = false;
                }
            }

            return success;
        }

        public void ValidateCalHistoryData()
        {
            bool found = false;

            // Walks backwards so that RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = CalHistories.Count - 1; i >= 0; i--)
            {
                Calibration cal = CalHistories[i];
                if (!ValidateCalHistoryEntry(cal))
                {
                    CalHistories.RemoveAt(i);
                    found = true;
                }
            }

            if (found)
            {
                string msg = Resources.GIDS_calHistoryFileEntryCorrupt; 
                // copy is true here: while entries remain, the original is copied aside and then
                // overwritten with the cleaned list; if every entry was removed, the original is
                // moved instead.
                ReportErrorWithCalHistFile(msg, true);
            }
        }

        private bool ValidateCalHistoryEntry(Calibration cal)
        {
            // CalibrationDate counts seconds after SlmConstants.Epoch; the date must fall after
            // the fixed lower bound and less than one day ahead of the local clock.
            DateTime dt = SlmConstants.Epoch.AddSeconds(cal.CalibrationDate);
            bool valid = (dt > new DateTime(2004, 1, 1) && dt < DateTime.Now.AddDays(1));

            float val = cal.CalibrationScale;
            // Each later check runs only while the entry is still valid; every comparison with NaN
            // is false, so a NaN in any checked field makes the entry invalid.
            if (valid)
            {
                valid = valid && (val > 0) && (val <= SlmConstants.MaxCalScale);
            }

            val = cal.CalibrationLevel;
            if (valid)
            {
                valid = valid && (val >= 0) && (val <= SlmConstants.MaxdB);
            }

            val = cal.CalibrationOffset;
            if (valid)
            {
                valid = valid && (Math.Abs(val) <= SlmConstants.MaxdB);
            }

            val = cal.Deviation;
            if (valid)
            {
                valid = valid && (Math.Abs(val) <= SlmConstants.MaxdB);
            }

            // Bins must be zero or one of the two band counts in SlmConstants.
            int i = cal.Bins;
            if (valid)
            {
                valid = valid && ((i == 0) || (SlmConstants.FullOctaveBins == i) ||
                    (SlmConstants.ThirdOctaveBins == i));
            }

            // Spectral values are checked only when the entry says spectral data is present, and
            // each must lie in 0..MaxdB.
            if (valid && cal.SpectralDataAvailable)
            {
                for (int j = 0; j < cal.SpectralData.Length && valid; ++j)
                {
                    val = cal.SpectralData[j];
                    valid = valid && ((val >= 0) && (val <= SlmConstants.MaxdB));
                    if(!valid)
                    {
                        break;
                    }
                }
            }
            
            return valid;
        }

        /// <summary>
        /// Sorts by ModelSerialKey, then PreampName, then date, so each meter and preamp pair forms
        /// one run. A compensation entry's deviation is its offset minus the previous compensation
        /// offset in the same run, and 0 for the first one; other types get offset minus
        /// calibration level. Example: compensation offsets 1.2, 1.5 and 1.1 in one run give 0, 0.3
        /// and -0.4. Only Deviation changes; list order stays the same and nothing is saved.
        /// </summary>
        public void CalculateDeviations()
        {
            string curModel = string.Empty;
            string curPreamp = string.Empty;
            // InvalidVal marks that no compensation has appeared yet in the run; the check below
            // treats any offset above it as a real earlier value.
            float lastCompOffset = SlmConstants.InvalidVal;
            float offset = 0f;
            float calLevel = 0f;

            var hists = from h in CalHistories
                        orderby h.ModelSerialKey, h.PreampName, h.CalibrationDate
                        select h;

            foreach (Calibration h in hists)
            {
                if (h.ModelSerialKey != curModel)
                {
                    curModel = h.ModelSerialKey;
                    // Clearing the preamp makes the check below reset lastCompOffset, even when the
                    // new meter uses the same preamp name.
                    curPreamp = string.Empty;
                }

                if (h.PreampName != curPreamp)
                {
                    curPreamp = h.PreampName;
                    lastCompOffset = SlmConstants.InvalidVal;
                }

                offset = h.CalibrationOffset;
                calLevel = h.CalibrationLevel;

                if (CalibrationType.Compensation == h.CalibrationType)
                {
                    if (lastCompOffset > SlmConstants.InvalidVal)
                    {
                        h.Deviation = offset - lastCompOffset;
                    }
                    else
                    {
                        h.Deviation = 0f;
                    }
                    lastCompOffset = offset;
                }
                else
                {
                    // Non-compensation entries leave lastCompOffset untouched, so the compensation
                    // chain skips over them.
                    h.Deviation = offset - calLevel;
                }
            }
        }

        private string ArchiveFile(string fileName, bool copy)
        {
            bool avail = false;
            int i = 0;
            string newName = fileName + "_archive";

            while (!avail)
            {
                if (File.Exists(newName))
                {
                    newName = fileName + "_archive" + ++i;
                }
                else
                {
                    avail = true;
                }
            }
            
            if (copy)
            {
                File.Copy(fileName, newName);
            }
            else
            {
                File.Move(fileName, newName);
            }

            return newName;
        }
    }
}
