using System;
using Dalrotia.SoftwareUpdater.Core.Interfaces;

namespace Dalrotia.SoftwareUpdater.Core.JobFunctionality
{
    /// <summary>
    /// Client-side handle of a job the service runs: StartJob hands JobId to StartExecuter, the
    /// job's progress arrives through ChangeState and its end through Complete.
    /// </summary>
    public abstract class JobContext : IJobContextResult
    {
        public event StateChangedEventHandler StateChanged;

        public event ResultEventHandler Completed;

        public string JobId { get; set; }

        public Action<string> StartExecuter { get; set; }

        /// <summary>
        /// False when there is no job id or nothing to start it with.
        /// </summary>
        public bool StartJob()
        {
            if (string.IsNullOrEmpty(JobId) || StartExecuter == null)
            {
                return false;
            }

            StartExecuter(JobId);
            return true;
        }

        public void ChangeState(IJobProgress jobState)
        {
            StateChanged?.Invoke(this, new StateChangedEventArgs(jobState));
        }

        public void Complete(IJobProgress jobState, object result = null)
        {
            Completed?.Invoke(this, new CompletedEventArgs<object>(jobState, result));
        }
    }

    /// <summary>
    /// A job without a result.
    /// </summary>
    public class VoidJobContext : JobContext
    {
    }

    /// <summary>
    /// A job whose result, handed to Complete, is a T.
    /// </summary>
    public class TypedJobContext<T> : JobContext
    {
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateChangedEventArgs(IJobProgress state)
        {
            State = state;
        }

        public IJobProgress State { get; }
    }

    public class CompletedEventArgs<T> : EventArgs
    {
        public CompletedEventArgs(IJobProgress state, T result)
        {
            State = state;
            Result = result;
        }

        public IJobProgress State { get; }

        public T Result { get; }
    }
}
