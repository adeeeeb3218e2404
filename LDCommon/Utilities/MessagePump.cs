using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;

namespace BrireTo.SelmeVex.LDCommon.Utilities
{
    /// <summary>
    /// Lets the UI thread's dispatcher run while a caller waits, so windows keep painting and
    /// progress bars move during long work done on the UI thread.
    /// </summary>
    public static class MessagePump
    {
        /// <summary>
        /// Runs every dispatcher operation queued at Background priority or higher, then returns.
        /// </summary>
        public static void DoEvents()
        {
            Dispatcher dispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (dispatcher == null || dispatcher.HasShutdownStarted)
                return;

            var frame = new DispatcherFrame();
            dispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(f => { ((DispatcherFrame)f).Continue = false; return null; }), frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Waits the given milliseconds, pumping messages every few milliseconds. A thread without
        /// a dispatcher simply sleeps.
        /// </summary>
        public static void SleepWithPump(int milliseconds)
        {
            if (Dispatcher.FromThread(Thread.CurrentThread) == null)
            {
                Thread.Sleep(Math.Max(0, milliseconds));
                return;
            }

            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                DoEvents();
                Thread.Sleep(Math.Min(10, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)));
            }
        }
    }
}
