using System;
using System.Globalization;

namespace BrireTo.SelmeVex.LDWebSockets
{
    /// <summary>
    /// Writes web-socket messages at or above a given level to the trace listeners, each line
    /// stamped with the time and its level. LogLevel.Critical is above every message written, so it
    /// keeps the log quiet.
    /// </summary>
    public class Logger : IWebSocketLogger
    {
        private readonly object _sync = new object();

        public Logger(LogLevel level)
        {
            Level = level;
        }

        private LogLevel Level { get; }

        public void Debug(string message)
        {
            Write(LogLevel.Debug, message);
        }

        public void Info(string message)
        {
            Write(LogLevel.Info, message);
        }

        public void Error(string message)
        {
            Write(LogLevel.Error, message);
        }

        private void Write(LogLevel level, string message)
        {
            if (level < Level)
            {
                return;
            }

            string line = String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff}|{1}|{2}",
                DateTime.Now, level.ToString().ToUpperInvariant(), message);
            lock (_sync)
            {
                System.Diagnostics.Trace.WriteLine(line, "WebSocket");
            }
        }
    }
}
