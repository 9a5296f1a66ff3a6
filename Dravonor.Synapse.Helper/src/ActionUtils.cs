using System;
using System.Threading;

namespace Dravonor.Synapse.Helper
{
    public static class ActionUtils
    {
        /// <summary>
        /// Performs the specified action while holding the mutex.
        /// </summary>
        /// <param name="mutexName">Name of the mutex to use for controlling this action across processes.</param>
        /// <param name="action">The action.</param>
        public static void DoActionUnderMutex(string mutexName, Action action)
        {
            // The mutex is created unowned, so the lock is only taken inside the overload below,
            // and disposing it here does not release another process's hold.
            using (var mutex = new Mutex(false, mutexName))
            {
                DoActionUnderMutex(mutex, action);
            }
        }

        /// <summary>
        /// Performs the specified action while holding the mutex.
        /// </summary>
        /// <param name="mutex">The mutex to use for controlling this action across processes (allowed to be null).</param>
        /// <param name="action">The action.</param>
        /// <param name="eatExceptions">if set to <c>true</c> swallow all exceptions.</param>
        public static void DoActionUnderMutex(Mutex mutex, Action action, bool eatExceptions = true)
        {
            // With no mutex the action runs unguarded, but exceptions follow the same
            // eatExceptions rule as the locked path.
            if (mutex == null)
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                    if (!eatExceptions)
                    {
                        throw;
                    }
                }

                return;
            }

            var wasSignaled = false;

            try
            {
                const int timeoutInMilliseconds = 5 * 60 * 1000; // 5 minutes.

                // Waits at most 5 minutes (300000 ms). On timeout the action is skipped silently,
                // even when eatExceptions is false.
                wasSignaled = mutex.WaitOne(timeoutInMilliseconds);
            }
            catch (AbandonedMutexException)
            {
                // A process could be terminated while holding this mutex.
                wasSignaled = true;
            }
            catch (Exception)
            {
                // If the wait itself throws, wasSignaled stays false, so the action never runs and
                // no release is attempted.
                if (!eatExceptions)
                {
                    throw;
                }
            }

            if (wasSignaled)
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                    if (!eatExceptions)
                    {
                        throw;
                    }
                }
                finally
                {
                    // Release happens only when the wait succeeded or the mutex was abandoned,
                    // which are the two cases where this thread owns it.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
