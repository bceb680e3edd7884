using System;
using System.Threading;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    // Implementation of IDisposable pattern: http://msdn.microsoft.com/en-us/library/b1yfkh5e.aspx
    /// <summary>
    /// Contains all the methods for the ActionScheduler
    /// </summary>
    internal class ActionScheduler : IDisposable
    {
        #region two helper variables for destructor
        private bool disposed = false;
        private Timer scheduler;
        #endregion

        #region Public members
        /// <summary>
        /// The callback reads this to rearm every later round, while Start's argument sets only the
        /// current delay.
        /// </summary>
        public readonly int IntervalInMinutes;
        /// <summary>
        /// This constructor will create an instance of necessary Timer which internally
        /// raises an event after each interval has elapsed.
        /// </summary>
        /// <param name="intervalInMinutes">Sets the intervals after which the Action connected with this Scheduler will be called.
        /// This value would be part of the external configuration in case the interval needs to change over the time.</param>
        public ActionScheduler(int intervalInMinutes)
        {
            IntervalInMinutes = intervalInMinutes;
            // Create timer, but do not start the timer.
            // Timing is handled by method that calls the Start() method.
            scheduler = new Timer(new TimerCallback(SchedulerCallback));
        }

        #region destructor called by the Garbage Collector
        ~ActionScheduler()
        {
            Dispose(false);
        }
        #endregion

        #region EventHandler / OnIntervalReached
        public event EventHandler ActionHandler;

        /// <summary>
        ///  OnIntervalReached() is called after each interval. The method raises the ActionHandler
        /// event if any handler is attached and passes this scheduler as the sender.
        /// </summary>
        protected virtual void OnIntervalReached(EventArgs e)
        {
            // The ?. operator reads the delegate once, so a handler removed in the meantime cannot
            // cause a null call.
            ActionHandler?.Invoke(this, e);
        }
        #endregion

        /// <summary>
        /// Start() method (re)arms the timer so that the task sequence runs once more after the given interval.
        /// If Start() is called after Dispose the timer is gone and the call has no effect.
        /// </summary>
        /// <param name="intervalInMinutesForNextRound">The time in minutes after which the timer will Elapse (i.e. 60)</param>
        public void Start(int intervalInMinutesForNextRound)
        {
            try
            {
                DateTime checkNow = DateTime.Now.AddMinutes(intervalInMinutesForNextRound);

                if (DateTime.Now > checkNow)
                {
                    checkNow = checkNow.AddMinutes(intervalInMinutesForNextRound); // try again in intervalInMinutesForNextRound value
                }

                TimeSpan diff = checkNow.Subtract(DateTime.Now);
                // Convert.ToInt32 rounds, and throws above int.MaxValue milliseconds (about 35,791
                // minutes), which leaves the timer unarmed. For 60 minutes the result is about
                // 3,600,000.
                int diffInMilisec = Convert.ToInt32(diff.TotalMilliseconds);
                // Timeout.Infinite makes each arm fire only once, and the callback rearms it, so a
                // slow round never overlaps the next one. After Dispose the scheduler field is
                // null, so this call throws and the catch below ignores it.
                scheduler.Change(diffInMilisec, Timeout.Infinite);
            }
            catch (Exception)
            {
                // If the timer has already been disposed, calling Start() causes an exception.
                // That exception is caught and ignored here.
            }

        }
        #endregion

        #region Implemented Dispose Interface for CleanUp and not CleanUp
        public void Dispose()
        {
            Dispose(true);
            // The timer has already been released, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing.
            if (!disposed)
            {
                // If the timer is already gone there is nothing left to dispose
                if (scheduler == null)
                {
                    return;
                }
                scheduler.Dispose();
                scheduler = null;

            }
            disposed = true;
        }
        #endregion
        #region private method invoked by the private timer
        /// <summary>
        ///  SchedulerCallback() will call the Timer  Elapsed method callback
        /// </summary>
        private void SchedulerCallback(object e)
        {
            // Handlers run before the rearm, so each round starts IntervalInMinutes after the
            // previous handlers finish. An exception from a handler skips the rearm.
            OnIntervalReached(EventArgs.Empty);

            // Restarts timer for next task suite in IntervalInMinutes. Total running time depends how long takes for the tasks to complete
            Start(IntervalInMinutes);
        }
        #endregion
    }
}
