/*
 * Runs an action while holding a named system mutex, so that callers using the same name, even in
 * other processes, take turns. It waits up to 10 seconds and treats an abandoned mutex as
 * acquired.
 */
using MelviRix.Log;
using System;
using System.Threading;
namespace MelviRix.Data.Provider
{
    public class FileMutexExecutor
    {
        public static void MutexExec(string uniqueFileName, Action action)
        {
            using (Mutex mut = new Mutex(false, uniqueFileName))
            {
                bool getLock = false;
                try
                {
                    try
                    {
                        getLock = mut.WaitOne(10000);
                    }
                    catch (AbandonedMutexException)
                    {
                        // Its last owner ended without releasing it; the mutex is ours all the same.
                        getLock = true;
                    }
                    // The action runs even when the wait timed out; the warning is logged only
                    // afterwards.
                    action();
                    if (!getLock)
                    {
                        LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Timeout happened when acquiring file lock in FileDataProvider.MutexExec(). File:{0}",
                            uniqueFileName));
                    }
                }
                catch (Exception e)
                {
                    // Exceptions from the action are logged and not rethrown.
                    LogWriter.Instance.WriteToLog(EventLogEntryType.Warning, string.Format("Error happened in FileDataProvider.MutexExec(). File:{0}, Exception:{1}",
                    uniqueFileName, e.Message));
                }
                finally
                {
                    // The mutex is released only when owned, since releasing an unowned mutex
                    // throws.
                    if (getLock)
                        mut.ReleaseMutex();
                }
            }
        }
    }
}
