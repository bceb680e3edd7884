using System;
using NLog;

namespace Dalrotia.SoftwareUpdater.DiaryStats
{
    /// <summary>
    /// EventProxy for sending new diary entries. Only used internally for SUScheduler in case there are any issues.
    /// </summary>
    public class InternalDiaryEventProxy
    {
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created lazily by Instance and shared by every writer in the process.
        /// </summary>
        private static InternalDiaryEventProxy instance;
        private static readonly object SyncRoot = new object();


        /// <summary>
        /// Event that's fired when there is a new object in the diary log.
        /// </summary>
        public event EventHandler<string> NewEntryAdded;


        /// <summary>
        /// Flag to specify if the SU-Scheduler should send a notification, or not.
        /// 
        /// MUST not be used by any other class!
        /// </summary>
        public bool SendNotification { get; set; }

        /// <summary>
        /// Singleton pattern
        /// </summary>
        public static InternalDiaryEventProxy Instance
        {
            get
            {
                // The second check under the lock stops two threads that both saw null from each
                // creating an instance.
                if (instance == null) // first check w/o locking for efficiency
                {
                    lock (SyncRoot) // potential contention on SyncRoot, while only a few threads can do it
                    {
                        if (instance == null) // second check with locking
                        {
                            instance = new InternalDiaryEventProxy();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Creates an NewEntryAdded event
        /// </summary>
        /// <param name="sender">the sender of the new entry, e.g. the DiaryWriter</param>
        /// <param name="serializedEntity">The diary entry that's being added</param>
        public void CreateEvent(Object sender, string serializedEntity)
        {
            // When SendNotification is false the entry is dropped silently; it is not queued for
            // later.
            if (SendNotification)
            {
                // The null-conditional call means having no subscribers is not an error; handlers
                // run on the writer's thread.
                NewEntryAdded?.Invoke(sender, serializedEntity);
            }
        }
    }
}
