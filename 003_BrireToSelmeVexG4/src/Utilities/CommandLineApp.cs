/*
 * Starts the companion executables the application depends on and gathers their results.
 * LaunchHvmProgrammer runs the programmer tool from the current process's folder and blocks until
 * it exits. LaunchLDDaemon picks the HttpLD folder from the -debug switch, the registry or Program
 * Files, then starts the daemon with a chosen window style. LaunchImportAuditDB runs the import
 * tool through RunProccessAsync, which redirects standard output and error and completes a task
 * once the process has exited and both streams are drained. SyncMetrics is a plain holder for a
 * sync status and its record counts.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using BrireTo.SelmeVex.G4.Utilities;
using BrireTo.SelmeVex.LDCommon.Utilities;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace BrireTo.SelmeVex.G4.Utilities {
    public class CommandLineApp {
        /// <summary>
        /// Blocks the calling thread until the tool exits; any failure to find or start it shows a
        /// message, and the callback runs in every case, including after a failure.
        /// </summary>
        public static void LaunchHvmProgrammer(Action callback = null) {
            try {
                string appDir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

                ProcessStartInfo processInfo = new ProcessStartInfo(Path.Combine(appDir, "HVMProgrammer.exe"));
                Process processExe = new Process {
                    StartInfo = processInfo
                };

                processExe.Start();
                processExe.WaitForExit();
            } catch {
                MsgBox.Show(LDCommon.Properties.Resources.GIDS_hvmProgrammerNotFound, "");
            } finally {
                callback?.Invoke();
            }
        }
        public static Process LaunchLDDaemon(string connectionString) {
            Process exeProcess = null;
            string WorkingDirectory = string.Empty;

            // Check to see if the application is in DEBUG mode
            bool is_debuggin = Environment.GetCommandLineArgs().Select(x => x.ToLower()).Contains("-debug");
            // The switch is matched ignoring case, so -DEBUG also turns on debug mode.
            if (is_debuggin) {
                // Registry.LocalMachine formats as its hive name, so the key becomes a full path
                // under HKEY_LOCAL_MACHINE, as Registry.GetValue requires.
                string key = $@"{Registry.LocalMachine}\SOFTWARE\PCB Lornetro\DEBUG";
                WorkingDirectory = (string)Registry.GetValue(key, "HLD", null);
                string resources = (string)Registry.GetValue(key, "Resources", null);
                if (WorkingDirectory == null) {
                    // Registry key is not set use the G4 calling directory
                    WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                } else {
                    // If the HLD directory was set in the registry, then look to replace the Resources directory as well
                    if (resources != null) {
                        // Only the literal argument text "-r Resources" is swapped for "-r"
                        // followed by the registry value; a connection string without that text is
                        // left unchanged.
                        connectionString = connectionString.Replace("-r Resources", $"-r {resources}");
                    }
                }
            } else {
                // Using the new Daemon placement method of program files + PCB\\HLD
                if (Environment.Is64BitProcess || Environment.Is64BitOperatingSystem) {
                    WorkingDirectory = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
                } else {
                    WorkingDirectory = Environment.GetEnvironmentVariable("ProgramFiles");
                }
                WorkingDirectory += @"\PCB Lornetro\HLD";
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.WorkingDirectory = WorkingDirectory;
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = true;
            // UseShellExecute is true, so nothing is redirected; the executable is HttpLD.exe
            // inside the chosen working folder.
            startInfo.FileName = WorkingDirectory + "\\HttpLD.exe";

            LogFile.WriteLog("Working: " + Assembly.GetExecutingAssembly().Location + " - " + startInfo.WorkingDirectory);

            // App.ShowHLD forces a normal window in both modes; otherwise debug runs show the
            // daemon minimized and production runs hide it.
            if (is_debuggin) {
                if (App.ShowHLD) {
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                } else {
                    // Show minimized in DEBUG
                    startInfo.WindowStyle = ProcessWindowStyle.Minimized;
                }
            } else {
                if (App.ShowHLD) {
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                } else {
                    // Hide in production
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }
            }

            startInfo.Arguments = connectionString;

            try {
                exeProcess = Process.Start(startInfo);
                // Wait until the HVM has launched and checks to see if it was closed
                exeProcess.WaitForExit(1000);

                // WaitForExit(1000) waits at most one second and its result is ignored, so a
                // daemon that exits early still reaches this line; the handle is then passed to
                // App.JobManager.
                App.JobManager.AddProcess(exeProcess.Handle);
            } catch (Exception) {
            }

            // Exceptions from starting or registering the daemon are swallowed, so the caller gets
            // null when Process.Start threw and has to check for it.
            return exeProcess;
        }
        public static async Task<int> LaunchImportAuditDB(string auditFile) {
            int result = 0;

            ProcessResult procResult = new ProcessResult();
            try {
                string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                string exePath = Path.Combine(appDir, "ImportAuditDB.exe");

                // Double quotes are stripped from the path so it can be wrapped in quotes; a null
                // file name gives an empty quoted value.
                string args = $"-db \"{auditFile?.Replace("\"", string.Empty)}\" ";

                procResult = await RunProccessAsync(exePath, args).ConfigureAwait(false);
            } catch {

            } finally {
                // ExitCode stays null when the run threw, for example when the tool could not
                // start, and the caller then sees -1.
                result = procResult.ExitCode ?? -1;
            }
            return result;
        }
        /// <summary>
        /// Completed, ExitCode, Output and Error describe one finished run; a default value has a
        /// null ExitCode.
        /// </summary>
        public struct ProcessResult {
            public bool Completed;
            public int? ExitCode;
            public string Output;
            public string Error;
        }
        public static async Task<ProcessResult> RunProccessAsync(string command, string args) {
            using (var process = new Process {
                EnableRaisingEvents = true, // enable raising events because Process does not raise events by default
                StartInfo = {
                    FileName = command,
                    Arguments = args,
                    UseShellExecute = false, // don't use a shell to execute the program otherwise we can't redirect the output
                    CreateNoWindow = true, // do not create a windows
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true, // redirect the output so we can read the result
                    RedirectStandardError = true
                }
            }) {
                // The using block disposes the process only after the awaited run has completed.
                return await RunProcessAsync(process).ConfigureAwait(false);
            }
        }
        private static Task<ProcessResult> RunProcessAsync(Process process) {
            var result = new ProcessResult();
            var tcs = new TaskCompletionSource<ProcessResult>();

            // setup the output packing
            var outputBuilder = new System.Text.StringBuilder();
            var outputCloseEvent = new TaskCompletionSource<bool>();
            // A null Data marks the end of the stream and completes the close signal; an empty
            // line does the same and is not appended.
            process.OutputDataReceived += (s, e) => {
                if (string.IsNullOrEmpty(e.Data)) {
                    outputCloseEvent.TrySetResult(true);
                } else {
                    outputBuilder.AppendLine(e.Data);
                }
            };

            // setup the error packing
            var errorBuilder = new System.Text.StringBuilder();
            var errorCloseEvent = new TaskCompletionSource<bool>();
            process.ErrorDataReceived += (s, e) => {
                if (string.IsNullOrEmpty(e.Data)) {
                    errorCloseEvent.TrySetResult(true);
                } else {
                    errorBuilder.AppendLine(e.Data);
                }
            };

            // setup the exit
            process.Exited += async (s, e) => {
                // Waiting on both close signals stops Exited, which can fire before the last lines
                // arrive, from reading the builders too early.
                await Task.WhenAll(new Task<bool>[]{ outputCloseEvent.Task, errorCloseEvent.Task });
                result.Completed = true;
                result.ExitCode = process.ExitCode;
                result.Output = outputBuilder.ToString();
                result.Error = errorBuilder.ToString();
                tcs.TrySetResult(result);
            };

            bool started = false;
            try {
                // All handlers are attached before Start, so no output line and no exit event can
                // be missed.
                started = process.Start();
            } catch (Exception ex) {
                started = false;
                result.Completed = true;
                result.ExitCode = -1;
                result.Error = ex.Message;
            }
            if (started) {
                // The asynchronous reads must begin after Start; without them the data events
                // never fire and the close signals never complete.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            } else {
                // A failed start surfaces as this exception, which LaunchImportAuditDB catches and
                // turns into -1.
                throw new InvalidOperationException("Could not start process: " + process);
            }

            return tcs.Task;
        }
    }
    /// <summary>
    /// Holds the outcome of one synchronisation: Status starts false and every count starts at
    /// zero.
    /// </summary>
    public class SyncMetrics {
        public bool Status { get; set; } = false;
        public int AddedOnPC { get; set; } = 0;
        public int UpdatedOnPC { get; set; } = 0;
        public int AddedOnMeter { get; set; } = 0;
        public int UpdatedOnMeter { get; set; } = 0;
        public int DeletedFromMeter { get; set; } = 0;
    }
}
