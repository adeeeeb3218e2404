using System;
using System.Threading;

namespace BrireTo.SelmeVex.LDCommon.Legacy
{
    /// <summary>
    /// Holds a named system-wide lock for as long as it lives, so that only one program at a time
    /// uses the resource of that name (a shared file, say). Dispose it on the thread that made it.
    /// </summary>
    public sealed class SingleAccessResource : IDisposable
    {
        private Mutex mutex;

        /// <summary>
        /// Waits up to <paramref name="timeoutMilliseconds"/> for the resource; throws
        /// TimeoutException when another holder keeps it longer.
        /// </summary>
        public SingleAccessResource(int timeoutMilliseconds, string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName))
                throw new ArgumentException("The resource needs a name.", nameof(resourceName));

            // Backslashes would name a kernel namespace; the resource name is only a name.
            var candidate = new Mutex(false, "BrireTo.SingleAccessResource." + resourceName.Replace('\\', '_'));
            bool acquired;
            try
            {
                acquired = candidate.WaitOne(timeoutMilliseconds);
            }
            catch (AbandonedMutexException)
            {
                // The previous holder ended without releasing it; the resource is ours now.
                acquired = true;
            }

            if (!acquired)
            {
                candidate.Dispose();
                throw new TimeoutException($"The resource \"{resourceName}\" stayed in use for {timeoutMilliseconds} ms.");
            }
            mutex = candidate;
        }

        public void Dispose()
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }
    }
}
