/*
 * Routes the UI's job and query calls either to the service, over a duplex WCF channel with this
 * object registered as its callback, or to the in-process Executer, which is created and has its
 * queue consumer started on first use. Each job made here gets a context that is kept in the jobs
 * map. Progress from either side arrives at OnProgress, which updates the context until the job
 * ends, then removes the entry and completes the context with the result fetched from the side
 * that ran it. Service and Local wrap every call, logging exceptions and returning a fallback
 * value.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.CommunicationManager.Command;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Base.NotificationMessage;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.JobFunctionality;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.NamedPipe;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.ServiceMessageInspector;
using NLog;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.BusinessLayer
{
    /// <summary>
    /// The UI's layer. A job runs in the service (delegateToService: over the service's duplex pipe,
    /// this layer being its callback) or in this process through the Executer; either way its
    /// progress reaches its job context as StateChanged and its end, with the result, as Completed.
    /// Calls without that choice are the service's own operations: when the service cannot be
    /// reached they are logged and answer as failed (false, null, 0; the free licence; an expired trial).
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class ClientLayer : ILayer, ISoftwareUpdaterServiceCallback
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Jobs known to this layer, keyed by job id. Create, ConnectToCallback and Reconnect add
        /// entries; OnProgress removes an entry once its job ends. Cancel and Result read each
        /// entry's Service flag to pick the side.
        /// </summary>
        private readonly ConcurrentDictionary<string, Job> jobs = new ConcurrentDictionary<string, Job>();
        /// <summary>
        /// Made with this object as the callback. Service gets the proxy from it on every call, and
        /// Dispose releases it.
        /// </summary>
        private readonly ServiceWrapper serviceWrapper;
        /// <summary>
        /// Lazy so that the Executer singleton and its job queue consumer start only when a local
        /// call first needs them. The default Lazy mode is thread-safe, so concurrent first calls
        /// run the factory once.
        /// </summary>
        private readonly Lazy<Executer> executer;
        /// <summary>
        /// The proxy that last got RegisterCallback. Service compares each proxy against it to
        /// decide whether to register again.
        /// </summary>
        private ISoftwareUpdater registeredService;

        /// <summary>
        /// Where the last scan ran (the scans and GetLastScanInfo say so), so where its lists are.
        /// </summary>
        private bool scanOverService = true;

        public ClientLayer()
        {
            // Passing this makes the layer the object that receives the service's callbacks on the
            // duplex channel.
            serviceWrapper = Instance.CreateServiceWrapper(this, new WcfMessageEndpointBehavior());
            executer = new Lazy<Executer>(() =>
            {
                var local = Executer.Instance;
                local.StartJobQueueConsumer();
                // The Executer's events are raised again with this layer as sender, so subscribers
                // see the same source as for the service's callbacks.
                local.ProductChanged += (sender, e) => ProductChanged?.Invoke(this, e);
                local.GeneralMessage += (sender, e) => GeneralMessage?.Invoke(this, e);
                return local;
            });
        }

        /// <summary>
        /// Raised from a service callback or from the Executer's event, depending on which side
        /// made the change.
        /// </summary>
        public event EventHandler<ProductEventArg> ProductChanged;
        public event EventHandler<GeneralMessageArg> GeneralMessage;
        public event EventHandler<NotificationObject> SendNotification;

        public WinUpdate WinUpdate { get; }

        public TypedJobContext<IEnumerable<Product>> ListOfInstalledApplicationsAsync(string id, bool delegateToService, EApplicationTypes applicationType, int timeout = -1)
        {
            // The Executer gets false for fromService and OnProgress as its callback, so local
            // jobs report through the same path as service jobs. The job is not started here: the
            // caller, or Wait, must start it.
            return Create<TypedJobContext<IEnumerable<Product>>>(delegateToService,
                s => s.ListOfInstalledApplicationsAsync(id, applicationType, timeout),
                e => e.ListOfInstalledApplicationsAsync(id, OnProgress, applicationType, false, timeout));
        }

        /// <summary>
        /// Its callers do not start a change job: it starts here.
        /// </summary>
        public VoidJobContext ChangeProductAsync(string id, bool delegateToService, Product product, EProductModficationType type, bool silent = false, int timeout = -1)
        {
            // The product's UniqueId is stored with the job, which is what Cancel(jobType,
            // product) searches by.
            return Create<VoidJobContext>(delegateToService,
                s => s.ChangeProductAsync(id, Helper.SerializeObject(product), (int)type, silent, timeout),
                e => e.ChangeProductAsync(id, OnProgress, product, type, silent, false, timeout), true, product);
        }

        public IEnumerable<Product> ListOfInstalledApplications(EApplicationTypes applicationType)
        {
            // Synchronous. When the last scan ran in the service, a job is made there and waited
            // for; if the job can't be made, Wait returns null and the cast gives null. Otherwise
            // the Executer is asked directly.
            return scanOverService
                ? Wait(ListOfInstalledApplicationsAsync(null, true, applicationType)) as IEnumerable<Product>
                : Local(e => e.ListOfInstalledApplications(applicationType));
        }

        public IEnumerable<Product> ListOfInstalledDrivers(EApplicationTypes applicationType)
        {
            // The local delegate is null because, with delegateToService true, Create calls only
            // inService.
            return scanOverService
                ? Wait(Create<TypedJobContext<IEnumerable<Product>>>(true, s => s.ListOfInstalledDriversAsync(null, applicationType, -1), null)) as IEnumerable<Product>
                : Local(e => e.ListOfInstalledDrivers(applicationType));
        }

        public int CountOfRunningUpdateJobs(bool delegateToService)
        {
            // An unreachable service or an Executer exception gives 0.
            return delegateToService ? Service(s => s.CountOfRunningUpdateJobs()) : Local(e => e.CountOfRunningUpdateJobs());
        }

        public int CountOfInstalledApplications(EApplicationTypes applicationType)
        {
            // Over the service, the count comes from fetching the whole list and counting it. A
            // null list, from a failed job or an unreachable service, counts as 0.
            return scanOverService
                ? ListOfInstalledApplications(applicationType)?.Count() ?? 0
                : Local(e => e.CountOfInstalledApplications(applicationType));
        }

        /// <summary>
        /// The diary is read in this process: the service has no operation for it.
        /// </summary>
        public TypedJobContext<IEnumerable<DiaryEntry>> ListOfDiaryEntriesAsync(string id, int timeout = -1)
        {
            // With delegateToService false, Create goes straight to Local. The job is returned
            // unstarted.
            return Create<TypedJobContext<IEnumerable<DiaryEntry>>>(false, null, e => e.ListOfDiaryEntriesAsync(id, OnProgress, timeout));
        }

        public LastScanInfo GetLastScanInfo(bool delegateToService)
        {
            // Asking for scan info also sets where the synchronous list and count calls read, so a
            // later ListOfInstalledApplications follows the side chosen here.
            scanOverService = delegateToService;
            return delegateToService ? Service(s => s.GetLastScanInfo()) : Local(e => e.GetLastScanInfo());
        }

        public SwuLicenseStatus RetrieveLicenseInformation()
        {
            // When the answer is null, from a failure or from the service, a default-constructed
            // status is returned in its place.
            return Service(s => s.RetrieveLicenseInformation()) ?? new SwuLicenseStatus();
        }

        public VoidJobContext ScanListOfApplicationsAsync(string id, bool delegateToService, bool startImmediately = true, int timeout = -1)
        {
            // Set before the job is made and even if making it fails. The local scan gets the
            // licence status the singleton holds at this moment.
            scanOverService = delegateToService;
            return Create<VoidJobContext>(delegateToService,
                s => s.ScanListOfApplicationsAsync(id, timeout),
                e => e.ScanListOfApplicationsAsync(id, OnProgress, false, timeout, LicenseInformationSingleton.Instance.LicenseStatus), startImmediately);
        }

        public VoidJobContext ScanListOfDriversAsync(string id, bool delegateToService = true, bool startImmediately = true, int timeout = -1)
        {
            // Unlike the applications scan, this one defaults to the service.
            scanOverService = delegateToService;
            return Create<VoidJobContext>(delegateToService,
                s => s.ScanListOfDriversAsync(id, timeout),
                e => e.ScanInstalledDriversAsync(id, OnProgress, false, timeout), startImmediately);
        }

        public TypedJobContext<IEnumerable<ProductInstallInfo>> DownloadProductAsync(string id, bool delegateToService, Product product, string destinationFolder = null, bool startImmediately = false, int timeout = -1)
        {
            // Not started unless startImmediately is true; the default leaves the start to the
            // caller.
            return Create<TypedJobContext<IEnumerable<ProductInstallInfo>>>(delegateToService,
                s => s.DownloadProductAsync(id, Helper.SerializeObject(product), destinationFolder, timeout),
                e => e.DownloadProductAsync(id, OnProgress, product, destinationFolder, false, timeout), startImmediately, product);
        }

        /// <summary>
        /// The service takes this product compressed.
        /// </summary>
        public TypedJobContext<IEnumerable<ProductInstallInfo>> DownloadProductAndInstallAsync(string id, bool delegateToService, Product product, string destinationFolder = null, bool silent = false, int timeout = -1)
        {
            // Only this service call compresses the serialized product. The job is never started
            // here, so the caller must start it.
            return Create<TypedJobContext<IEnumerable<ProductInstallInfo>>>(delegateToService,
                s => s.DownloadProductAndInstallAsync(id, Helper.CompressString(Helper.SerializeObject(product)), destinationFolder, silent, timeout),
                e => e.DownloadProductAndInstallAsync(id, OnProgress, product, destinationFolder, silent, false, timeout), false, product);
        }

        public bool Cancel(string jobId)
        {
            Job job;
            // The && binds before ?:. A known job that runs locally is cancelled by the Executer;
            // any other id, including one this layer never saw, goes to the service.
            return jobs.TryGetValue(jobId, out job) && !job.Service ? Local(e => e.CancelJob(jobId)) : Service(s => s.Cancel(jobId));
        }

        /// <summary>
        /// The launcher opens its dashboard; throws when the launcher takes no connection.
        /// </summary>
        public void OpenDashboard()
        {
            // Out means nothing is read back, so the pipe is disposed at once.
            SendToLauncher(ELauncherExecuteCommands.OpenDashboard, PipeDirection.Out).Dispose();
        }

        /// <summary>
        /// The launcher answers with the upgrade link, one line; it is opened when it is a URL.
        /// </summary>
        public bool OpenUpgradeLink()
        {
            try
            {
                // InOut because the launcher writes its answer back on the same pipe.
                using (var pipe = SendToLauncher(ELauncherExecuteCommands.GetUpgradeLink, PipeDirection.InOut))
                {
                    // Read asynchronously so that the wait below can be bounded.
                    var answer = new StreamReader(pipe).ReadLineAsync();
                    // If no line arrives within ConnectTimeoutMs, link is null.
                    var link = answer.Wait(SendNotificationCommand.ConnectTimeoutMs) ? answer.Result : null;
                    if (link.IsUrl())
                    {
                        // Process.Start with a URL lets the shell open it in its default handler.
                        Process.Start(link);
                        return true;
                    }

                    Logger.Error("The launcher gave no upgrade link: {0}", link);
                }
            }
            catch (Exception ex)
            {
                // A failed launcher connection, a failed read or a failed Process.Start all end
                // here, so this method returns false instead of throwing.
                Logger.Error(ex, "The upgrade link could not be opened.");
            }

            return false;
        }

        /// <summary>
        /// Sends the command to the launcher's pipe by its number.
        /// </summary>
        private static NamedPipeClientStream SendToLauncher(ELauncherExecuteCommands command, PipeDirection direction)
        {
            // The caller owns the returned pipe and must dispose it. The direction decides whether
            // the pipe can be read.
            return SendNotificationCommand.Send(new LauncherNotification { Command = ((int)command).ToString() }, direction);
        }

        public IEnumerable<ClientJobObject> GetAllJobs(bool delegateToService, bool allJobs)
        {
            // Null when the chosen side fails.
            return delegateToService ? Service(s => s.GetListOfJobs(allJobs)) : Local(e => e.GetListOfJobs(allJobs));
        }

        /// <summary>
        /// A job the service runs already, e.g. after the UI was restarted.
        /// </summary>
        public IJobContextState ConnectToCallback(string jobId)
        {
            // The entry is marked Service, so Cancel and Result go to the service. It overwrites
            // any existing entry for this id, and a context that was replaced gets no further
            // progress.
            var context = new VoidJobContext { JobId = jobId, StartExecuter = id => Service(s => s.StartJob(id)) };
            jobs[jobId] = new Job { Context = context, Service = true };
            return context;
        }

        /// <summary>
        /// The job is found by its product: after delegation its type is no longer known.
        /// </summary>
        public bool Cancel(EJobType jobType, Product product)
        {
            // Finds the first job whose stored product id equals the product's UniqueId. Jobs made
            // without a product have a null ProductId and are skipped, and a null product matches
            // nothing. ConcurrentDictionary order is unspecified, so with two jobs for one product
            // either may be picked. When nothing matches, the default pair's Key is null.
            var jobId = jobs.FirstOrDefault(j => j.Value.ProductId != null && j.Value.ProductId == product?.UniqueId).Key;
            return jobId != null && Cancel(jobId);
        }

        public void ReconnectToDownloadJobs(Action<TypedJobContext<IEnumerable<ProductInstallInfo>>> callBack)
        {
            // Download jobs' contexts are always handed to callBack.
            Reconnect(callBack, true, EJobType.Download);
        }

        public void ReconnectToUpdateJobs(Action<TypedJobContext<IEnumerable<ProductInstallInfo>>> callBack, bool connectCallbacks = true)
        {
            // Both install kinds are reattached. With connectCallbacks false they are registered
            // without calling back.
            Reconnect(callBack, connectCallbacks, EJobType.DownloadAndInstall, EJobType.Install);
        }

        public VoidJobContext InstallProductAsync(string id, bool delegateToService, Product product, bool silent, int timeout = -1)
        {
            // Returned unstarted; the caller starts the job.
            return Create<VoidJobContext>(delegateToService,
                s => s.InstallProductAsync(id, Helper.SerializeObject(product), silent, timeout),
                e => e.InstallProductAsync(id, OnProgress, product, silent, false, timeout), false, product);
        }

        /// <summary>
        /// Its callers do not start a driver update: it starts here.
        /// </summary>
        public TypedJobContext<DriverUpdateResultInfo> UpdateDriversAsync(string id, bool delegateToService, List<Product> products, bool silent, int timeout = -1)
        {
            // No product is passed, so ProductId is null and Cancel by product never finds this
            // job; it can only be cancelled by id.
            return Create<TypedJobContext<DriverUpdateResultInfo>>(delegateToService,
                s => s.UpdateDriversAsync(id, Helper.SerializeObject(products), silent, timeout),
                e => e.UpdateDriversAsync(id, OnProgress, products, silent, false, timeout), true);
        }

        /// <summary>
        /// Checked in this process: the service has no operation for it.
        /// </summary>
        public bool ValidedDownloadedFile(Product product)
        {
            // An Executer exception gives false.
            return Local(e => e.ValidedDownloadedFile(product));
        }

        /// <summary>
        /// True while the service answers on its pipe (a new channel registers this layer first).
        /// </summary>
        public bool ServiceIsRunning()
        {
            // The lambda ignores the proxy. The result only tells whether getting the proxy, and
            // registering on it, threw.
            return Service(s => true);
        }

        public int GetLicenseRemainingHours()
        {
            return Service(s => s.GetLicenseRemainingHours());
        }

        public bool ActivateOtc(string otc)
        {
            return Service(s => s.ActivateOtc(otc));
        }

        public string GetRegisteredUser()
        {
            return Service(s => s.GetRegisteredUser());
        }

        public int TriggerSelfUpdate(bool waitForClosing)
        {
            return Service(s => s.TriggerSelfUpdate(waitForClosing));
        }

        public void TriggerSelfUpdateAsync()
        {
            // Uses the Action overload: failures are only logged.
            Service(s => s.TriggerSelfUpdateAsync());
        }

        /// <summary>
        /// The layer keeps no cache: every list is asked for anew.
        /// </summary>
        public void RefreshCache()
        {
        }

        public bool IsUpdateFeatureEnabled(string jsonedProduct)
        {
            // The caller passes the product already serialized, and it is forwarded unchanged.
            return Service(s => s.IsUpdateFeatureEnabled(jsonedProduct));
        }

        public void DecreaseUpdateableAppCounter()
        {
            Service(s => s.DecreaseUpdateableAppCounter());
        }

        public void IncreaseUpdateableAppCounter()
        {
            Service(s => s.IncreaseUpdateableAppCounter());
        }

        public long GetUpdateableApplicationsCount()
        {
            // 0 when the service can't be reached.
            return Service(s => s.GetUpdateableApplicationsCount());
        }

        /// <summary>
        /// True also when the service can't be asked, as Core's own trial check answers then.
        /// </summary>
        public bool IsTrialPeriodExpired()
        {
            // The second argument is the failure value, returned instead of the default false.
            return Service(s => s.IsTrialPeriodExpired(), true);
        }

        public bool TriggerDataPackager(string desktopPath)
        {
            return Service(s => s.TriggerDataPackager(desktopPath));
        }

        public JsonObject RunABExperiment(string expId, string lang)
        {
            // Null when the service can't be reached.
            return Service(s => s.RunABExperiment(expId, lang));
        }

        public void SendAarrrEvent(string eventType, string featureName, IDictionary<string, object> parameters)
        {
            Service(s => s.SendAarrrEvent(eventType, featureName, parameters));
        }

        public string GetCurrentExperimentIdAndSetToServiceTracker()
        {
            return Service(s => s.GetCurrentExperimentIdAndSetToServiceTracker());
        }

        public bool IsSpotlightEnabled()
        {
            return Service(s => s.IsSpotlightEnabled());
        }

        public bool IsDriverUpdaterIntegrated()
        {
            return Service(s => s.IsDriverUpdaterIntegrated());
        }

        public void Dispose()
        {
            // Only the service wrapper is released. The shared Executer and its queue consumer are
            // not stopped here.
            serviceWrapper?.Dispose();
        }

        #region the service's callbacks

        public void OnCallbackJobProgressService2Client(ClientJobProgress jobProgress)
        {
            // The two progress callbacks differ only in form: this one is already typed, the next
            // is deserialized first. Both end in OnProgress.
            OnProgress(jobProgress);
        }

        public void OnCallbackJobProgressToLayer(string serializedJobProgress)
        {
            OnProgress(Helper.DeserializeObject<JobProgress>(serializedJobProgress));
        }

        public void OnProductChangeNotificationToLayer(string serializedStringProductEventArg)
        {
            // The argument arrives serialized and is deserialized before the event is raised.
            ProductChanged?.Invoke(this, Helper.DeserializeObject<ProductEventArg>(serializedStringProductEventArg));
        }

        public void OnGeneralMessageNotificationToLayer(string serializedStringGeneralMessageEventArg)
        {
            GeneralMessage?.Invoke(this, Helper.DeserializeObject<GeneralMessageArg>(serializedStringGeneralMessageEventArg));
        }

        #endregion

        /// <summary>
        /// A job's progress, from the service or from the Executer here: its context reports it,
        /// and once the job has ended it completes with the job's result.
        /// </summary>
        private void OnProgress(IJobProgress progress)
        {
            Job job;
            // Progress for an id not in jobs, either never registered here or already completed,
            // is dropped.
            if (progress == null || !jobs.TryGetValue(progress.Id, out job))
            {
                return;
            }

            // JobEnded decides from the state value alone. A state that is not final only updates
            // the context.
            if (!JobObject.JobEnded(progress.StateValue))
            {
                job.Context.ChangeState(progress);
            }
            else if (jobs.TryRemove(progress.Id, out job))
            {
                // Callbacks can arrive on several threads (ConcurrencyMode.Multiple), so TryRemove
                // lets only one of two concurrent final reports complete the context. The result
                // is then fetched from the side recorded for the job.
                job.Context.Complete(progress, Result(progress.Id, job.Service));
            }
        }

        /// <summary>
        /// The service hands a job's result serialized, in parts, with its type's name.
        /// </summary>
        private object Result(string jobId, bool fromService)
        {
            if (!fromService)
            {
                // The as cast gives null when the job object doesn't implement
                // IJobObjectResult<object>, so the context then completes with a null result.
                return (Local(e => e.GetJob(jobId)) as IJobObjectResult<object>)?.Result;
            }

            // A null type name, whether from the service or from a failed call, gives a null
            // result.
            var type = Service(s => s.GetSerializedJobResultType(jobId));
            if (type == null)
            {
                return null;
            }

            var result = new StringBuilder();
            string part;
            // Parts are fetched by index from 0 until the answer is null; a failed call also
            // returns null and ends the loop. Example: "ab", then "cd", then null gives "abcd"
            // after three calls.
            for (var i = 0; (part = Service(s => s.GetSerializedJobResult(jobId, i))) != null; i++)
            {
                result.Append(part);
            }

            // The joined text is deserialized as the type the service named.
            return Helper.DeserializeObject(result.ToString(), type);
        }

        /// <summary>
        /// A job made in the service or here; null when it could not be made.
        /// </summary>
        private T Create<T>(bool delegateToService, Func<ISoftwareUpdater, string> inService, Func<Executer, string> here, bool start = false, Product product = null)
            where T : JobContext, new()
        {
            // Only one of the two delegates runs, chosen by delegateToService. A failed call gives
            // a null id.
            var jobId = delegateToService ? Service(inService) : Local(here);
            if (string.IsNullOrEmpty(jobId))
            {
                // Nothing is registered, and the caller gets null.
                return null;
            }

            var context = new T { JobId = jobId };
            // The cast to Action<string> gives both branches of the conditional one delegate type.
            context.StartExecuter = delegateToService ? (Action<string>)(id => Service(s => s.StartJob(id))) : id => Local(e => e.StartJob(id));
            // Registered before the optional start below, so that progress after the start finds
            // its entry.
            jobs[jobId] = new Job { Context = context, Service = delegateToService, ProductId = product?.UniqueId };
            if (start)
            {
                context.StartJob();
            }

            return context;
        }

        /// <summary>
        /// The service's running jobs of these types get a job context here again; callBack hooks
        /// each one, unless connectCallbacks is false.
        /// </summary>
        private void Reconnect(Action<TypedJobContext<IEnumerable<ProductInstallInfo>>> callBack, bool connectCallbacks, params EJobType[] types)
        {
            // A null list from an unreachable service reattaches nothing.
            foreach (var running in Service(s => s.GetListOfJobs(false)) ?? Enumerable.Empty<ClientJobObject>())
            {
                // Ids already known here are skipped, so an existing context is kept rather than
                // replaced.
                if (!types.Contains((EJobType)running.JobTypeValue) || jobs.ContainsKey(running.Id))
                {
                    continue;
                }

                var context = new TypedJobContext<IEnumerable<ProductInstallInfo>> { JobId = running.Id, StartExecuter = id => Service(s => s.StartJob(id)) };
                // ObjectId is stored as ProductId, which Cancel(jobType, product) compares
                // against.
                jobs[running.Id] = new Job { Context = context, Service = true, ProductId = running.ObjectId };
                if (connectCallbacks)
                {
                    callBack(context);
                }
            }
        }

        /// <summary>
        /// The result of a job started here and waited for.
        /// </summary>
        private static object Wait(JobContext job)
        {
            object result = null;
            if (job != null)
            {
                using (var done = new ManualResetEventSlim())
                {
                    // Subscribed before StartJob, so a completion that comes quickly is not
                    // missed.
                    job.Completed += (sender, e) =>
                    {
                        result = e.Result;
                        done.Set();
                    };
                    job.StartJob();
                    // No timeout: the caller blocks until Completed is raised. A null job returns
                    // null at once.
                    done.Wait();
                }
            }

            return result;
        }

        /// <summary>
        /// The service's answer to the call, else failure.
        /// </summary>
        private T Service<T>(Func<ISoftwareUpdater, T> call, T failure = default(T))
        {
            try
            {
                var service = Instance.GetSafeServiceInstance(serviceWrapper);
                // Comparing references makes RegisterCallback run once per proxy, so callbacks
                // keep reaching this layer on a new proxy.
                if (service != registeredService)
                {
                    service.RegisterCallback();
                    // Set only after RegisterCallback succeeds, so a failed registration is tried
                    // again on the next call.
                    registeredService = service;
                }

                return call(service);
            }
            catch (Exception ex)
            {
                // Any exception, from getting the proxy, registering or the call itself, is
                // logged, and failure is returned.
                Logger.Error(ex, "The service cannot be reached.");
            }

            return failure;
        }

        private void Service(Action<ISoftwareUpdater> call)
        {
            // Wraps the Action in a Func<bool> so that it gets the same error handling; the bool
            // is discarded.
            Service(s =>
            {
                call(s);
                return true;
            });
        }

        private T Local<T>(Func<Executer, T> call)
        {
            try
            {
                // executer.Value creates the Executer on first use. An exception there or in the
                // call is logged, and default(T) (null, false or 0) is returned.
                return call(executer.Value);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return default(T);
        }

        /// <summary>
        /// Service records where the job runs and so decides which side Cancel and Result use.
        /// ProductId is set only when a product was given, for Cancel by product.
        /// </summary>
        private class Job
        {
            public JobContext Context;
            public bool Service;
            public string ProductId;
        }
    }
}
