using System;
using System.Threading;

namespace Dravonor.Synapse.Print.Helpers
{
    public static class ActionUtils
    {
        /// <summary>
        /// this method will execute the given action in a gloablly safe mutually exclusive manner, based upon the name
        /// of the mutex, you provide talking about file IO here.
        /// </summary>
        ///
        public static void DoActionUnderMutex(string mutexName, Action action)
        {
            // A named mutex is shared by every process that opens the same name. This overload
            // always swallows exceptions from the action.
            using (Mutex fileMut = new Mutex(false, mutexName))
            {
                DoActionUnderMutex(fileMut, action);
            }
        }

        /// <summary>
        /// this method will execute the given action in a gloablly safe mutually exclusive manner, based upon the mutex
        /// passed.
        /// </summary>
        ///
        public static void DoActionUnderMutex(Mutex mutex, Action action, bool eatExceptions = true)
        {
            // With no mutex the action runs unguarded, under the same exception rule.
            if (mutex == null)
            {
                try
                {
                    action.Invoke();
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

            var success = false;
            try
            {
                // Waits at most 300000 ms. On timeout the action is skipped silently, even when
                // eatExceptions is false.
                success = mutex.WaitOne(300000);//5 minutes
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex still passes ownership to this thread, so the action
                // proceeds.
                success = true;
            }
            catch (Exception)
            {
                if (!eatExceptions)
                {
                    throw;
                }
            }
            // Release happens only after a successful wait, because releasing a mutex this thread
            // does not own throws.
            if (success)
            {
                try
                {
                    action.Invoke();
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
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
