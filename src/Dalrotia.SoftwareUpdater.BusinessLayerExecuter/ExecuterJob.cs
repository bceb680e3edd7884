using System;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter
{
    /// <summary>
    /// A job of the executer with what the queue needs to know of it.
    /// </summary>
    internal abstract class ExecuterJob : JobObject
    {
        protected ExecuterJob(string id, int timeout) : base(id, timeout)
        {
        }

        /// <summary>
        /// Spotlight's new interface takes every state but None, Deploying and DeployingFinished as
        /// an end, so its jobs report their progress as Deploying.
        /// </summary>
        public bool FromSpotlight { get; set; }

        public bool IsUpdate { get; set; }

        public bool Queued { get; set; }

        public bool Running { get; set; }

        public abstract void Run();

        /// <summary>
        /// Reports a step; a cancelled job stops here.
        /// </summary>
        public void Report(EJobState state, long currentCount, long totalCount)
        {
            TokenSource.Token.ThrowIfCancellationRequested();
            if (JobEnded())
            {
                return;
            }

            CurrentCount = currentCount;
            TotalCount = totalCount;
            ProgressPercentage = totalCount > 0 ? (int)Math.Min(100, currentCount * 100 / totalCount) : 0;
            State = FromSpotlight ? EJobState.Deploying : state;
            CallbackChange?.Invoke(this);
        }
    }

    /// <summary>
    /// A job with a result of type T, serialized for the clients once the work is done.
    /// </summary>
    internal sealed class ExecuterJob<T> : ExecuterJob, IJobObjectResult<T>
    {
        private readonly Func<ExecuterJob<T>, T> work;

        public ExecuterJob(string id, int timeout, Func<ExecuterJob<T>, T> work) : base(id, timeout)
        {
            this.work = work;
        }

        public T Result { get; private set; }

        public override void Run()
        {
            try
            {
                Begin = DateTime.UtcNow;
                Result = work(this);
                if (Result != null)
                {
                    SerializedResult = Helper.SerializeObject<T>(Result);
                }

                UpdateEndState(TokenSource.IsCancellationRequested);
            }
            catch (OperationCanceledException)
            {
                UpdateEndState(true);
            }
            catch (JobEndException e)
            {
                Logger.Error("Job {0} ended {1}: {2}", Id, e.State, e.Message);
                UpdateEndState(e.State, e.ErrorId, e.Message);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Job {0} failed", Id);
                UpdateEndState(false, e);
            }
        }
    }

    /// <summary>
    /// Ends a job in another state than Finished, e.g. with a failing installer's exit code.
    /// </summary>
    internal class JobEndException : Exception
    {
        public JobEndException(EJobState state, int errorId, string message) : base(message)
        {
            State = state;
            ErrorId = errorId;
        }

        public EJobState State { get; }

        public int ErrorId { get; }
    }
}
