/*
 * Tracks one job's lifecycle on top of the serializable counters in JobProgress. Progress updates
 * move the job to InProgress, and an end-state method moves it to a terminal state. Writes through
 * this class's StateValue stamp Begin or End once. CallbackChange and Changed fire on each
 * progress update. On the end notification, Changed is cleared first, then CallbackChange fires
 * again before Completed.
 */
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using NLog;
using System;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrotia.SoftwareUpdater.Core.Base
{
    public class JobObject : JobProgress, IJobObject
    {
        public JobObject(string id, int timeout = -1) : base(id)
        {
            Start = true;
            TokenSource = new CancellationTokenSource();

            // CancelAfter takes milliseconds. The default of -1 skips it, so the token then
            // cancels only when Cancel is called on TokenSource.
            if (timeout >= 0) TokenSource.CancelAfter(timeout);
        }

        public event JobStateChanged Changed;
        public event JobStateChanged Completed;

        public string ChildJobId { get; set; }
        public string SerializedParameters { get; set; }
        public string SerializedResult { get; set; }
        public string SerializedResultType { get; set; }
        [IgnoreDataMember] public Type ResultType { get; set; }
        [IgnoreDataMember] public object Controller { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime? Begin { get; set; }
        public DateTime? End { get; set; }
        [IgnoreDataMember]
        public EJobType JobType
        {
            get { return jobType; }
            set { jobType = value; CurrentJobType = value; }
        }
        [IgnoreDataMember]
        public EJobType CurrentJobType { get { return (EJobType)CurrentJobTypeValue; } set { CurrentJobTypeValue = (int)value; } }
        [IgnoreDataMember] public CancellationTokenSource TokenSource { get; private set; }
        [IgnoreDataMember] public EJobState State { get { return (EJobState)StateValue; } set { StateValue = (int)value; } }
        public bool Start { get; set; }
        /// <summary>
        /// Hides the base property so every write through a JobObject reference runs UpdateDate.
        /// Writes inside JobProgress, such as its constructor and ResetJob, reach the base property
        /// and stamp no dates.
        /// </summary>
        public new int StateValue { get { return base.StateValue; } set { base.StateValue = value; UpdateDate(); } }
        [IgnoreDataMember] public JobStateChanged CallbackChange { get; set; }

        private EJobType jobType;

        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Relies on enum order: any state value at or above Finished counts as ended.
        /// </summary>
        public static bool JobEnded(int stateValue)
        {
            return stateValue >= (int)EJobState.Finished;
        }

        public void ResendState()
        {
            Thread.Sleep(1000);
            if (this.JobEnded())
            {
                UpdateDate();
                Changed = null;
                SendEndOfJobNotification();
            }
            else
            {
                if (CallbackChange != null)
                    CallbackChange(this);
                if (Changed != null)
                    Changed(this);
            }
        }

        public void UpdateProgress(long currentCount, int percentage, long totalCount)
        {
            // Progress arriving after an end state is dropped, so it cannot reopen a finished job.
            if (this.JobEnded()) return;

            CurrentCount = currentCount;
            TotalCount = totalCount;
            // Only the upper bound is clamped: 150 becomes 100, while a negative value stays as
            // given.
            ProgressPercentage = Math.Min(percentage, 100);

            // The first progress call moves the job to InProgress, and the StateValue setter then
            // stamps Begin.
            if (StateValue != (int)EJobState.InProgress)
                StateValue = (int)EJobState.InProgress;

            if (CallbackChange != null)
                CallbackChange(this);

            if (Changed != null)
                Changed(this);
        }

        public void UpdateEndState(EJobState state, int errorId = 0, string error = null)
        {
            StateValue = (int)state;
            ErrorId = errorId;
            ErrorMessage = error;
            ErrorExceptionType = null;
            UpdateDate();
            // Changed is cleared before notifying, so its subscribers get no further events.
            // CallbackChange and Completed still fire.
            Changed = null;
            SendEndOfJobNotification();
        }

        public void UpdatePartialEndState()
        {
            // Set before ending so SendEndOfJobNotification keeps CallbackChange for the following
            // job. This job itself ends as Finished.
            HasSuccessorJob = true;
            UpdateEndState();
        }

        public void UpdateEndState(bool canceled = false, Exception error = null)
        {
            // An exception wins over the canceled flag. Only the Finished path forces progress to
            // 100.
            if (error != null)
            {
                ErrorMessage = error.Message;
                ErrorExceptionType = error.GetType().ToString();
                StateValue = (int)EJobState.Error;
            }
            else if (canceled)
            {
                ErrorMessage = null;
                ErrorExceptionType = null;

                StateValue = (int)EJobState.Canceled;
            }
            else
            {
                ErrorMessage = null;
                ErrorExceptionType = null;
                StateValue = (int)EJobState.Finished;
                ProgressPercentage = 100;
            }

            UpdateDate();

            Changed = null;
            SendEndOfJobNotification();
        }

        private void SendEndOfJobNotification()
        {
            if (CallbackChange != null)
            {
                // With a callback, the notification runs on a thread-pool task, so this method
                // returns before CallbackChange and Completed run. The callback is then dropped
                // unless HasSuccessorJob is set. Without a callback, Completed fires synchronously
                // on the caller's thread.
                Task.Run(() =>
                {
                    CallbackChange?.Invoke(this);

                    if (!HasSuccessorJob) CallbackChange = null;

                    if (Completed != null)
                        Completed(this);
                });
            }
            else
            {
                if (Completed != null)
                    Completed(this);
            }
        }

        public bool JobEnded() { return StateValue >= (int)EJobState.Finished; }

        public void UpdateDate()
        {
            // Each timestamp is set once, in UTC. Because of the else, an ended job whose Begin
            // was never stamped gets End but no Begin.
            if (this.JobEnded() && !End.HasValue)
            {
                End = DateTime.UtcNow;
            }
            else if (StateValue == (int)EJobState.InProgress && !Begin.HasValue)
            {
                Begin = DateTime.UtcNow;
            }
        }

        public void StartNewJobType(EJobType currentJobType)
        {
            // Only CurrentJobType changes; JobType, Begin and End keep their earlier values.
            // ResetJob returns the state to Pending with zeroed counters and null error text.
            CurrentJobType = currentJobType;
            ResetJob();
        }
    }
}
