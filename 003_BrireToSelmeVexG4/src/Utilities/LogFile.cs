using BrireTo.SelmeVex.LDCommon.Utilities;
using System;
using System.IO;
using System.Linq;

namespace BrireTo.SelmeVex.G4.Utilities {
    /// <summary>
    /// All logs share the folder read from App.DefExportLogFilePath the first time the class is
    /// used. Every entry is also echoed to the console, even when the file write fails.
    /// </summary>
    public static class LogFile {
        private static string _filePath = App.DefExportLogFilePath;

        public static void WriteLog(string entry, string excMsg)
        {
            //Write the log along with the entry and exception message
            WriteLog(entry + Environment.NewLine + excMsg);
        }

        public static void WriteLog(string entry) {
            // just write the message

            // make sure directory has been created
            if (!Directory.Exists(_filePath)) {
                Directory.CreateDirectory(_filePath);
            }
            try {
                using (StreamWriter w = File.AppendText(Path.Combine(_filePath, "LogFile.txt"))) {
                    // Each line is the long date, two spaces, the long time, " - ", then the
                    // entry. A multi-line entry carries the stamp only on its first line.
                    w.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    w.Flush();
                }
            } catch {}

            ConsoleHelper.WriteLine(entry);
        }

        /// <summary>
        /// Writes to UpgradeLog File
        /// </summary>
        /// <param name="entry">Upgrade log entry</param>
        /// <param name="clearLog">true: Clear log</param>
        /// <param name="serNum">serial number: of device to label log entry</param>
        public static void WriteUpgradeLog(string entry, bool clearLog = false, string serNum="") {
            try {
                // make sure directory has been created
                if (!Directory.Exists(_filePath)) {
                    Directory.CreateDirectory(_filePath);
                }

                // if we need to clear the log first
                if (clearLog) {
                    try {
                        File.Delete(Path.Combine(_filePath, "UpgradeLogFile.txt"));
                    } catch { }
                }

                // Write the log entry
                if (!string.IsNullOrEmpty(serNum)) {
                    // The serial number sits between the time and the dash, e.g. "...  SN:1234 -
                    // entry".
                    serNum = "  SN:" + serNum;
                }

                using (StreamWriter w = File.AppendText(Path.Combine(_filePath,"UpgradeLogFile.txt"))) {
                    w.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + serNum + " - " + entry);
                    w.Flush();
                }
            } catch { }

            ConsoleHelper.WriteLine(entry);
        }

        public static void WriteConnectionsLog(string entry, bool clearLog = false) {
            try {
                // first make sure directory has been created
                if (!Directory.Exists(_filePath)) {
                    Directory.CreateDirectory(_filePath);
                }

                // next check if we need to clear the log file
                if (clearLog) {
                    try {
                        // first move existing file name and copy to new name
                        int ii = 1;
                        bool backedUp = false;
                        string existingFile = Path.Combine(_filePath, "ConnectionsLogFile.txt");
                        while (backedUp == false) {
                            string backupPath = Path.Combine(_filePath, "ConnectionsLogFile" + ii + ".txt.");
                            if (!File.Exists(backupPath)) {
                                File.Copy(existingFile, backupPath);
                                backedUp = true;
                            } else {
                                ii++;
                            }
                        }

                        // now delete old file name
                        File.Delete(existingFile);
                    } catch { }

                    try {
                        // second, try to delete all backup files over 20 days old
                        DirectoryInfo d = new DirectoryInfo(_filePath);
                        // Age is measured from creation time in UTC. The pattern also matches the
                        // current log file name.
                        var files = d.GetFiles("ConnectionsLogFile*.txt").Where(file => DateTime.UtcNow - file.CreationTimeUtc > TimeSpan.FromDays(20));
                        foreach (var file in files) {
                            file.Delete();
                        }
                    } catch { }
                }

                // then write the log entry
                using (StreamWriter w = File.AppendText(Path.Combine(_filePath, "ConnectionsLogFile.txt"))) {
                    w.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    w.Flush();
                }
            } catch {} // ignore any issues writing to log

            ConsoleHelper.WriteLine(entry);
        }

        /// <summary>
        /// Writes to AudioExportLog File
        /// </summary>
        /// <param name="entry">Audio export log entry</param>
        /// <param name="clearLog">true: Clear log</param>
        public static void WriteAudioExportLog(string entry, bool clearLog = false, bool newlineBefore = false) {
            WriteCmdLineLog("AudioExportLog.txt", entry, clearLog, newlineBefore);
        }

        /// <summary>
        /// Writes to FileExportLog File
        /// </summary>
        /// <param name="entry">Audio export log entry</param>
        /// <param name="clearLog">true: Clear log</param>
        public static void WriteFileExportLog(string entry, bool clearLog = false, bool newlineBefore = false) {
            WriteCmdLineLog("FileExportLog.txt", entry, clearLog, newlineBefore);
        }

        /// <summary>
        /// Writes to a command line log File
        /// </summary>
        /// <param name="logName">The name of the log file to write to.</param>
        /// <param name="entry">Log entry</param>
        /// <param name="clearLog">true: Clear log</param>
        private static void WriteCmdLineLog(string logName, string entry, bool clearLog = false, bool newlineBefore = false)
        {
            try
            {
                // make sure directory has been created
                if (!Directory.Exists(_filePath))
                {
                    Directory.CreateDirectory(_filePath);
                }

                // if we need to clear the log first
                if (clearLog)
                {
                    try
                    {
                        // A failed delete is ignored, so the entry is then appended to the old
                        // content.
                        File.Delete(Path.Combine(_filePath, logName));
                    }
                    catch { }
                }

                // Write the log entry
                using (StreamWriter w = File.AppendText(Path.Combine(_filePath, logName)))
                {
                    if (newlineBefore)
                    {
                        // The empty line separates this entry from earlier runs in the same file.
                        w.WriteLine("");
                    }

                    w.WriteLine(DateTime.Now.ToLongDateString() + "  " + DateTime.Now.ToLongTimeString() + " - " + entry);
                    w.Flush();
                }
            }
            catch { }

            ConsoleHelper.WriteLine(entry);
        }
    }
}
