using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// A debug console for the windowed program: GetConsole opens one (Ctrl+Shift+F12 or the
    /// command line), ReleaseConsole closes it. WriteLine always goes to the debug trace and, while a
    /// console is open, to the console as well, each line stamped with the time of day.
    /// </summary>
    public static class ConsoleHelper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeConsole();

        private static readonly object sync = new object();

        public static bool ConsoleIsActive { get; private set; }

        public static void GetConsole()
        {
            lock (sync)
            {
                if (ConsoleIsActive)
                    return;
                try
                {
                    ConsoleIsActive = AllocConsole();
                }
                catch (DllNotFoundException)
                {
                    // No kernel32 (not Windows): the process's own standard output stands in.
                    ConsoleIsActive = true;
                }
            }
        }

        public static void ReleaseConsole()
        {
            lock (sync)
            {
                if (!ConsoleIsActive)
                    return;
                try
                {
                    FreeConsole();
                }
                catch (DllNotFoundException)
                {
                    // No kernel32 (not Windows): there is no console to free.
                }
                ConsoleIsActive = false;
            }
        }

        public static void WriteLine(string text)
        {
            string line = $"{DateTime.Now:HH:mm:ss.fff} {text}";
            Debug.WriteLine(line);
            lock (sync)
            {
                if (ConsoleIsActive)
                    Console.WriteLine(line);
            }
        }

        public static void WriteLine(object value)
        {
            WriteLine(Convert.ToString(value, CultureInfo.CurrentCulture));
        }

        public static void WriteLine(string format, params object[] args)
        {
            WriteLine(string.Format(CultureInfo.CurrentCulture, format, args));
        }
    }
}
