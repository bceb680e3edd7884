using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.DiaryStats;
using Dalrotia.SoftwareUpdater.Patch.BusinessLayer;
using Dalrotia.SoftwareUpdater.Patch.Entities.Interfaces;
using NLog;

namespace Dalrotia.SoftwareUpdater.BusinessLayerExecuter
{
    /// <summary>
    /// The service's job engine: every scan, list, download, install, change and driver job is
    /// made here under an id, queued by StartJob, run by the queue consumer and reported through
    /// its own callback. Ended jobs are kept for their results until a job of the same id replaces
    /// them.
    /// </summary>
    public partial class Executer : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Lazy<Executer> instance = new Lazy<Executer>(() => new Executer());

        private readonly Dictionary<string, ExecuterJob> jobs = new Dictionary<string, ExecuterJob>();
        private readonly BlockingCollection<ExecuterJob> queue = new BlockingCollection<ExecuterJob>();
        private readonly object busyLock = new object();
        private Semaphore busy;
        private int busyCount;
        private Thread consumer;
        private IDiaryWriter diary;

        internal Executer()
        {
        }

        public static Executer Instance => instance.Value;

        public event EventHandler<ProductEventArg> ProductChanged;
        public event EventHandler<GeneralMessageArg> GeneralMessage;
        public event EventHandler<StatusEventArg> StatusMessage;
        public event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged;

        public Inspector.Inspector Inspector { get; } = new Inspector.Inspector();

        /// <summary>
        /// Whether the last update needs a reboot; lastUpdateRebootRequired reads the same flag.
        /// </summary>
        public bool rebootRequired;

        public bool lastUpdateRebootRequired => rebootRequired;

        /// <summary>
        /// The patch engine's catalog data (for the blacklist), from the factory.
        /// </summary>
        internal Func<IMetadata> Metadata { get; set; } = BusinessLayerFactory.GetMetadata;

        internal IDiaryWriter Diary
        {
            get { return diary ?? (diary = new DiaryWriter()); }
            set { diary = value; }
        }

        /// <summary>
        /// Starts the thread that hands each started job to the thread pool; before it runs, started
        /// jobs wait in the queue.
        /// </summary>
        public void StartJobQueueConsumer()
        {
            lock (queue)
            {
                if (consumer != null)
                {
                    return;
                }

                consumer = new Thread(() =>
                {
                    foreach (var job in queue.GetConsumingEnumerable())
                    {
                        Task.Run(() => Execute(job));
                    }
                }) { IsBackground = true, Name = "JobQueueConsumer" };
                consumer.Start();
            }
        }

        /// <summary>
        /// Queues a job made by one of the *Async methods; false for an unknown or ended job.
        /// </summary>
        public bool StartJob(string jobId)
        {
            var job = FindJob(jobId);
            if (job == null || job.JobEnded())
            {
                return false;
            }

            lock (job)
            {
                if (!job.Queued)
                {
                    job.Queued = true;
                    queue.Add(job);
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels the job's token: a job not yet running ends Canceled at once, a running one at
        /// its next step.
        /// </summary>
        public bool CancelJob(string jobId)
        {
            var job = FindJob(jobId);
            if (job == null || job.JobEnded())
            {
                return false;
            }

            job.TokenSource.Cancel();
            lock (job)
            {
                if (!job.Running && !job.JobEnded())
                {
                    job.UpdateEndState(true);
                }
            }

            return true;
        }

        public IJobObject GetJob(string jobId) => FindJob(jobId);

        public IEnumerable<ClientJobObject> GetListOfJobs(bool allJobs)
        {
            lock (jobs)
            {
                return jobs.Values.Where(j => allJobs || !j.JobEnded()).Select(j => new ClientJobObject(j)).ToList();
            }
        }

        public int CountOfRunningUpdateJobs()
        {
            lock (jobs)
            {
                return jobs.Values.Count(j => j.IsUpdate && !j.JobEnded());
            }
        }

        public void Dispose()
        {
            RaiseStatus(AppState.ShuttingDown);
            queue.CompleteAdding();
            lock (jobs)
            {
                foreach (var job in jobs.Values.Where(j => !j.JobEnded()))
                {
                    job.TokenSource.Cancel();
                }
            }
        }

        private ExecuterJob FindJob(string jobId)
        {
            lock (jobs)
            {
                return jobId != null && jobs.TryGetValue(jobId, out var job) ? job : null;
            }
        }

        private void Execute(ExecuterJob job)
        {
            lock (job)
            {
                if (job.JobEnded())
                {
                    return;
                }

                if (job.TokenSource.IsCancellationRequested)
                {
                    job.UpdateEndState(true);
                    return;
                }

                job.Running = true;
            }

            job.Run();
        }

        /// <summary>
        /// Makes a job under its id (a null id gets a new one). While a job of that id has not
        /// ended, asking again adds the callback to it and gives its id.
        /// </summary>
        private string AddJob<T>(string id, JobStateChanged callback, int timeoutInSecond, bool fromService, string name, Func<ExecuterJob<T>, T> work,
            EJobType jobType = EJobType.Download, bool isUpdate = false, bool fromSpotlight = false)
        {
            lock (jobs)
            {
                if (id != null && jobs.TryGetValue(id, out var existing) && !existing.JobEnded())
                {
                    existing.CallbackChange += callback;
                    return id;
                }

                var job = new ExecuterJob<T>(id, timeoutInSecond < 0 ? -1 : timeoutInSecond * 1000, work)
                {
                    Name = name,
                    FromService = fromService,
                    FromSpotlight = fromSpotlight,
                    IsUpdate = isUpdate,
                    CallbackChange = callback,
                    ResultType = typeof(T),
                    JobType = jobType
                };
                jobs[job.Id] = job;
                return job.Id;
            }
        }

        /// <summary>
        /// Runs the work while this process holds the machine-wide busy semaphore
        /// (GlobalSemaphoreHelper.IsBusy); works that overlap share one hold.
        /// </summary>
        private T WhileBusy<T>(Func<T> work)
        {
            lock (busyLock)
            {
                if (busyCount++ == 0)
                {
                    busy = busy ?? new Semaphore(1, 1, GlobalSemaphoreHelper.BusySemaphoreName);
                    busy.WaitOne();
                }
            }

            try
            {
                return work();
            }
            finally
            {
                lock (busyLock)
                {
                    if (--busyCount == 0)
                    {
                        busy.Release();
                    }
                }
            }
        }

        private void RaiseStatus(AppState state, string message = null)
        {
            StatusMessage?.Invoke(this, new StatusEventArg { State = state, Message = message });
        }

        private void RaiseMessage(EMessageType type, EMessage message)
        {
            GeneralMessage?.Invoke(this, new GeneralMessageArg { MessageType = type, Message = message });
        }
    }
}
