/*
 * Tries once, without waiting, to own a named system mutex and releases it on dispose; HasHandle
 * tells the caller whether ownership was won.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Dalrotia.SoftwareUpdater.Core.Utils
{
    public class MutexLocker : IDisposable
    {
        Mutex mutex;

        public MutexLocker(string id)
        {
            var mutexSecurity = new MutexSecurity();
            // Everyone gets modify and synchronize rights, so processes under other accounts can
            // open and wait on the same mutex.
            var rule = new MutexAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                MutexRights.Modify | MutexRights.Synchronize,
                AccessControlType.Allow);
            mutexSecurity.AddAccessRule(rule);

            try
            {
                bool createdNew;
                this.mutex = new Mutex(false, id, out createdNew, mutexSecurity);
                this.HasHandle = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // another process quit when holding the mutex
                this.HasHandle = true;
            }
        }

        public bool HasHandle { get; }

        public void Dispose()
        {
            if (this.mutex != null)
            {
                if (this.HasHandle)
                {
                    // ReleaseMutex throws unless it is called on the thread that took ownership,
                    // so dispose on the constructing thread.
                    this.mutex.ReleaseMutex();
                }

                this.mutex.Dispose();
            }

            // Clearing the field makes a second Dispose a no-op.
            this.mutex = null;
        }
    }
}
