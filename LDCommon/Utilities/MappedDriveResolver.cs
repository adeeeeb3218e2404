using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    public static class MappedDriveResolver
    {
        private const int NO_ERROR = 0;
        private const int ERROR_MORE_DATA = 234;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Turns a path on a mapped network drive ("Z:\data") into its UNC form
        /// ("\\server\share\data"). Any other path, or one whose drive cannot be resolved, is
        /// returned as it is.
        /// </summary>
        public static string ResolveToUNC(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
                return path;

            string drive = path.Substring(0, 2);
            try
            {
                int length = 260;
                var remote = new StringBuilder(length);
                int result = WNetGetConnection(drive, remote, ref length);
                if (result == ERROR_MORE_DATA)
                {
                    remote = new StringBuilder(length);
                    result = WNetGetConnection(drive, remote, ref length);
                }
                if (result != NO_ERROR)
                    return path;

                return remote.ToString().TrimEnd('\\') + path.Substring(2);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException || e is Win32Exception)
            {
                // No Windows networking here: the path stays as it is.
                return path;
            }
        }
    }
}
