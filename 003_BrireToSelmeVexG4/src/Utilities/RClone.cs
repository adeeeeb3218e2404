/*
 * Drives the rclone executable to produce remote configuration text. SendMessageGetResponse writes
 * one line to a child process and reads characters until the output looks like an interactive
 * prompt. ConfigureDropBox uses it to step through the config wizard against a temporary config
 * file. It collects the authorization token through the _authenticate delegate and returns the
 * text rclone wrote. Initialize replaces the rclone folder, the temp-path source and the
 * authentication delegate, and affects every later call. EncryptPassword runs rclone's obscure
 * command with a quoted argument.
 */
using BrireTo.SelmeVex.G4.Dialogs;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace BrireTo.SelmeVex.G4.Utilities {
    internal static class RCloneExtensions {
        public static string SendMessageGetResponse(this Process proc, string message = null) {
            string output = "";
            int charInt = 0;
            if (message != null) {
                proc.StandardInput.WriteLine(message);
            }

            do {
                charInt = proc.StandardOutput.Read();
                if (charInt != -1) {
                    // Reads one character at a time because prompts end without a newline, so a
                    // line-based read would wait for text that never comes.
                    output += ((Char)charInt).ToString();
                }
            } while (!output.EndsWith("> ") && !output.EndsWith(": ") && charInt != -1);
            Console.WriteLine(output);

            return output;
        }
    }

    public static class RClone {
        private static string _rclonePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        private static Authentication _authenticate = AuthenticateDialog.Authenticate;
        private static GetPath _getTempPath = Path.GetTempFileName;
        const string DROPBOX_URL = @"https://www.dropbox.com/1/oauth2/authorize?client_id={0}&response_type=code";
        const string RCLONE_DROPBOX_ID = @"YOUR_DROPBOX_CLIENT_ID";
        public delegate string Authentication(string url);
        public delegate string GetPath();

        public static void Initialize(GetPath getTempPath, Authentication authenticate, string rclonePath) {
            _getTempPath = getTempPath;
            _authenticate = authenticate;
            _rclonePath = rclonePath;
        }

        private static Process CreateProcess(string path) {
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            // The outer quotes wrap the whole command so cmd /C keeps the quoted exe path intact.
            // The config path is quoted as well so that it may contain spaces.
            process.StartInfo.Arguments = "/C \"\"" + _rclonePath + "\\rclone.exe\" --config=\"" + path + "\" config\"";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            process.BeginErrorReadLine();
            return process;
        }

        public static string EncryptPassword(string password) {
            Process process = new Process();
            process.StartInfo.FileName = Path.Combine(_rclonePath, "rclone.exe");
            if (password != null) {
                // A null password leaves the arguments empty, but the process still starts and its
                // output is still read.
                process.StartInfo.Arguments = "obscure " + QuoteArgument(password);
            }
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // obscure prints its result and exits, so the read ends at end of stream, and Trim
            // strips the trailing newline.
            password = process.SendMessageGetResponse().Trim();
            return password;
        }

        /// <summary>
        /// Quotes one argument by Windows command-line rules: backslashes are counted and doubled
        /// only before a quote or the closing quote. Example: a\"b gives "a\\\"b" (one backslash,
        /// then a quote, so three backslashes plus the quote). a\b stays "a\b". A trailing
        /// backslash, as in c:\, gives "c:\\".
        /// </summary>
        private static string QuoteArgument(string value) {
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value) {
                if (ch == '\\') {
                    backslashes++;
                    continue;
                }
                if (ch == '"') {
                    quoted.Append('\\', backslashes * 2 + 1);
                } else {
                    quoted.Append('\\', backslashes);
                }
                backslashes = 0;
                quoted.Append(ch);
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        public static string ConfigureSFTP(string host, string username, string password, string port) {
            // Builds an INI-style [sftp] section; values are inserted without escaping, so a
            // newline inside any value starts a new line of the section.
            return "[sftp]\ntype = sftp\nhost = " + host + "\nuser = " + username + "\nport = " + port + "\npass = " + password + "\n\n";
        }

        public static string ConfigureDropBox() {
            string dropBoxConfig = null;
            string dropBoxToken = null;
            string temp = _getTempPath.Invoke();
            Process process = CreateProcess(temp);
            // The first call only reads the opening menu. The answers that follow step the wizard:
            // "n" for a new remote, the name "dropbox", the storage choice "4", then two empty
            // lines that accept the defaults.
            process.SendMessageGetResponse();
            process.SendMessageGetResponse("n");
            process.SendMessageGetResponse("dropbox");
            process.SendMessageGetResponse("4");
            process.SendMessageGetResponse("");
            process.SendMessageGetResponse("");
            // The token comes from the authentication delegate, the dialog by default, which gets
            // DROPBOX_URL with the client id inserted.
            dropBoxToken = _authenticate.Invoke(string.Format(DROPBOX_URL, RCLONE_DROPBOX_ID));
            if (!string.IsNullOrEmpty(dropBoxToken)) {
                process.SendMessageGetResponse(dropBoxToken);
                process.SendMessageGetResponse("y");
                process.SendMessageGetResponse("q");

                // After "y" confirms and "q" quits, rclone has saved the remote to the temp file,
                // and that file's text is returned.
                dropBoxConfig = File.ReadAllText(temp);
            } else {
                // Without a token the wizard is killed and null is returned; the temp file is
                // deleted in both branches.
                process.Kill();
            }
            File.Delete(temp);
            return dropBoxConfig;
        }

        public static string ConfigureGoogleDrive() {
            throw new NotImplementedException("Google Drive is currently not supported");
        }
    }
}
