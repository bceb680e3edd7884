/*
 * Runs as a single WCF service object that takes concurrent calls and fronts the shared Executer
 * job engine. Client calls turn into queued scan, install, update and download jobs whose progress
 * flows back through CallbackJobProgress to whichever callback channel RegisterCallback stored
 * last; results are fetched later by job id, whole or in 64000-character pieces. The constructor
 * wires a scheduler whose rounds refresh the license, the A/B reply, the registry bundle values,
 * heartbeats and configuration, then either start a self update or a background scan. When that
 * scan ends, CallbackBackgroundScanEnd chooses between notifying the user and starting automatic
 * updates from the license and settings. Notifications go to a toast bridge process in the user
 * session, fall back to a launcher command, or go over a named pipe when IsSpotlightActivated is
 * true.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Dalrotia.Acp;
using Dalrotia.Acp.Messages.JsonApi;
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Impersonation;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Retriever;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.SoftwareUpdater.Core.Utils.AARRR;
using Dalrotia.SoftwareUpdater.Core.ABTests.DataObjects;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.CommunicationManager.Acp;
using Dalrotia.SoftwareUpdater.CommunicationManager.Command;
using Dalrotia.SoftwareUpdater.DiaryStats;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.Wcf;
using Dalrotia.Spotlight.Service.Plugin.SoftwareUpdater.SwuNotificationService;
using Microsoft.Win32;
using NLog;
using ServiceStack;
using ServiceStack.Text;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public partial class SoftwareUpdater : ISoftwareUpdaterWithCallBack, ISwuNotificationServiceClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Assigned by the constructor, so it holds the most recently constructed object and stays
        /// null until one exists; GetInstance hands it out to code that has no reference of its
        /// own.
        /// </summary>
        public static SoftwareUpdater instance = null;

        private readonly Executer executer;

        private ISoftwareUpdaterServiceCallback callbackChannel;
        private bool disposed;

        /// <summary>
        /// The argument evaluates to 240, and its unit is decided by ActionScheduler.
        /// ExecutePeriodicActions is attached in the constructor and detached in Dispose, which
        /// also sets this field to null.
        /// </summary>
        private ActionScheduler scheduler = new ActionScheduler(1 * 60 * 4);
        /// <summary>
        /// Outdated count at the last notify-only notification. A later scan notifies again at once
        /// only when its count is higher: 3 then 3 waits for the daily path, while 3 then 5
        /// notifies immediately and stores 5.
        /// </summary>
        private int lastOutdatedAppsCount;

        /// <summary>
        /// Created only when ACP registration succeeds in InitQuickActionsForConnect, so it stays
        /// null otherwise; Dispose stops it and clears the field.
        /// </summary>
        private LauncherGuiController launcherGuiController;
        private readonly BestAcpLicenseProvider _licenseProvider;

        /// <summary>
        /// Static, so every send through SendLauncherMessage is serialized: only one thread at a
        /// time can start the toast bridge, talk to it and signal its terminator event.
        /// </summary>
        private static readonly object _bridgeLock = new object();

        /// <summary>
        /// Guards the three latestAB fields below, which both the scheduler round and client calls
        /// to RunABExperiment read and replace.
        /// </summary>
        private static object _experimentMemoryFieldsChangeLock = new object();

        /// <summary>
        /// Serializes the retry loops of SendSpotlightMessageAsync, so queued notifications go out
        /// one after another over the pipe and never in parallel.
        /// </summary>
        private static readonly object _spotlightNotificationLock = new object();

        private readonly bool _isToastNotificationsSupported;
        /// <summary>
        /// Filled together with _appId as a side effect of IsToastNotificationsSupported when the
        /// OS version check passes.
        /// </summary>
        private string _imagePath;
        private string _appId;
        /// <summary>
        /// Assigned in InitQuickActionsForConnect before registration is attempted, so it is set
        /// even when registration fails. If creating it throws, it stays null and the bundle,
        /// experiment and A/B calls that use it fail inside their own catch blocks.
        /// </summary>
        private AcpHandler _acpHandler;
        /// <summary>
        /// Last reply from the A/B backend. Its key is the pair of latestABExperiment and
        /// latestABLangId, and RunABExperiment reuses the reply while a caller asks with that same
        /// pair.
        /// </summary>
        private Dalrotia.Acp.Messages.JsonApi.CollectionResponse<Response> latestABBackendResponse;
        private string latestABExperiment;
        private string latestABLangId;

        /// <summary>
        /// Startup order matters here: ValidateLicenseStatus fills LicenseInformationSingleton
        /// before tracking, ACP, the experiment check and the initial scan read it.
        /// InitQuickActionsForConnect must run before CheckExperimentsAndTriggerFunnelTracking and
        /// RefreshBundleInformationInRegistry, because both use the _acpHandler it creates.
        /// </summary>
        public SoftwareUpdater()
        {
            instance = this;

            // Adjusts folder access rights and deletes the configuration file before the scheduler
            // or executer can touch those paths.
            OrganizeProgramDataFolder();

            scheduler.ActionHandler += ExecutePeriodicActions;
            // Values outside 1 to 60 fall back to 10; for example 0 or 90 become 10 and 45 stays
            // 45. The log line treats the number as minutes.
            int schedulerStartDelayMin = Helper.GetServiceSchedulerStartDelayTime();
            if (schedulerStartDelayMin < 1 || schedulerStartDelayMin > 60)
                schedulerStartDelayMin = 10;

            Logger.Debug($"Set service scheduler start time to: {schedulerStartDelayMin} min");
            scheduler.Start(schedulerStartDelayMin);

            // The executer is a process-wide singleton, so jobs queued here share its queue with
            // every other user of Executer.Instance.
            executer = Executer.Instance;
            //To start (dequeue etc) the JobQueueConsumer
            executer.StartJobQueueConsumer();
            // Both events are forwarded as JSON to the registered callback channel; while no
            // client is registered they are only logged, apart from the UpdateFound case in
            // OnGeneralMessage.
            executer.ProductChanged += OnProductChanged;
            executer.GeneralMessage += OnGeneralMessage;

            // The license cache sits next to the running executable, whatever the current working
            // directory of the service is.
            string licenseFilePath = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "DalrotiaSoftwareUpdater.Cache");
            Logger.Info("License File cache = " + licenseFilePath);
            _licenseProvider = new BestAcpLicenseProvider("updater", licenseFilePath);
            // License Refresh //
            ValidateLicenseStatus();

            // Tracking and the ACP connection both get the static message broker exposed by
            // BestAcpLicenseProvider after the provider has been created.
            AARRREventTracker.InitInstance(BestAcpLicenseProvider._messageBroker);
            InitQuickActionsForConnect(BestAcpLicenseProvider._messageBroker);

            // Each new diary entry reaches the client as a NewDiaryStat general message through
            // OnNewDiaryEntryAdded.
            Dalrotia.SoftwareUpdater.DiaryStats.InternalDiaryEventProxy.Instance.NewEntryAdded += OnNewDiaryEntryAdded;

            // A failure to create firewall rules is logged as a warning only, so the service still
            // finishes starting.
            try
            {
                FirwallManager.CreateFirewallRules();
            }
            catch (Exception ex)
            {
                Logger.Warn("Firewallrule creation failed");
            }

            WriteInstallLocationToRegistry();

            // Neither host is opened inside a try block, so an exception while opening a pipe host
            // leaves this constructor and stops the remaining startup steps.
            StartSpotlightServices();

            // Runs once at startup so the tracker has an experiment id before the first scheduler
            // round repeats the check.
            CheckExperimentsAndTriggerFunnelTracking();

            RefreshBundleInformationInRegistry();

            // When IsSpotlightActivated is true, the first background scan starts on a thread-pool
            // task and the constructor returns without waiting for it. Otherwise the first scan
            // comes from the scheduler round once the start delay has passed.
            if (Helper.IsSpotlightActivated())
            {
                // Install process in the background
                Task.Run(() =>
                {
                    Logger.Debug("Busy flag, Current state: [{0}]",
                        GlobalSemaphoreHelper.IsBusy());

                    //Scan when business layer starts (after install + restart)
                    StartBackgroundScan();
                });

                return;
            }
        }

        /// <summary>
        /// Per-file buffer for AddContentToFileAndSaveSecure: content from several calls is
        /// collected here, keyed by the file path, until a call with saveNow writes it and drops
        /// the entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> bigFileContent = new ConcurrentDictionary<string, string>();

        #region SWU Async API

        /// <summary>
        /// Trigger check version (self Update) async
        /// </summary>
        public void TriggerCheckVersionAsync()
        {
            // The outer catch only covers starting the task; failures inside the task are logged
            // by its own catch.
            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Acts only while the stored state is Pending, and sets it to Done
                        // afterwards even when the localized text is blank, so the major-upgrade
                        // notice is shown at most once.
                        if (ProductSettings.Instance.GetMajorUpgradeNotificationState() != ProductSettingsEntity.NewVersionDisplayInfoMode.Pending)
                            return;

                        Logger.Debug("Major upgrade flag found");
                        string message = Invoker.InvokeLocalizedMessage("global.notification.majorupgrade", null);
                        if (!string.IsNullOrWhiteSpace(message))
                        {
                            // Runs synchronously on the task thread and takes the bridge lock
                            // inside SendLauncherMessage, so it waits behind any other
                            // notification in progress.
                            SendLauncherMessage(message);
                        }

                        ProductSettings.Instance.SaveMajorUpgradeNotificationState(ProductSettingsEntity.NewVersionDisplayInfoMode.Done);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Scan list of applications async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string ScanListOfApplicationsAsync(string id, int timeout)
        {
            try
            {
                // Only schedules the scan and returns its job id; the client then uses that id
                // with StartJob, GetJobResult or GetSerializedJobResult. Any exception yields
                // null, so a null reply means no job was created.
                return executer.ScanListOfApplicationsAsync(id, CallbackJobProgress, true, timeout, LicenseInformationSingleton.Instance.LicenseStatus);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Handles the end of the background scan and notifies the user or triggers the automatic updates of outdated apps
        /// </summary>
        /// <myparam name="jobProgress"></param>
        public void CallbackBackgroundScanEnd(IJobProgress jobProgress)
        {
            // Called by the executer when the background scan started in StartBackgroundScan ends;
            // it decides between a notify-only path and automatic updates.
            try
            {
                if (jobProgress == null)
                    return;

                // Progress is forwarded before the success check, so a registered client also sees
                // the last state of a failed or cancelled scan.
                CallbackJobProgress(jobProgress);

                if (!jobProgress.SuccessfullEnd())
                    return;

                Logger.Debug("SWU Service: background scan done. Checking auto update setting for outdated apps.");
                // Reads the outdated list the finished scan left in the executer; an empty list
                // ends the method without any notification.
                var listOfApplications = executer.ListOfInstalledApplications(EApplicationTypes.Outdated, false);
                var outdatedApplications = listOfApplications.ToList();

                // check auto update setting for outdated apps
                if (outdatedApplications.Count > 0)
                {
                    var licenseStatus = LicenseInformationSingleton.Instance.LicenseStatus;
                    var locProductSetting = new ProductSettings(null);

                    ProductSettingsEntity.ProductAutoUpdateMode autoUpdateMode = locProductSetting.GetAutoUpdateMode();
                    // get auto-update product ID list
                    var arrayOfProgramIds = locProductSetting.GetAutoUpdateIdList();
                    // Decision below: notify only when the license is not Paid, the mode is
                    // Manual, or the mode is Selected with no selected app outdated; otherwise
                    // update. Example: Paid, Selected, outdated apps A and B, saved id list B;
                    // prodList is B, so B alone is updated.
                    var prodList = new List<Product>();

                    // With no saved id list, prodList stays empty, so Selected mode falls into the
                    // notify-only branch.
                    if (arrayOfProgramIds != null)
                    {
                        // Selected apps are matched by product Guid against the saved id list, not
                        // by name.
                        prodList = outdatedApplications.Where(prod => arrayOfProgramIds.Contains(prod.Guid)).ToList();
                    }

                    // only paid license and setting is 'update all' or
                    // product list is not empty auto-update if selected apps are available
                    if (licenseStatus.LicenseType != LicenseTypes.Paid || autoUpdateMode == ProductSettingsEntity.ProductAutoUpdateMode.Manual
                        || (autoUpdateMode == ProductSettingsEntity.ProductAutoUpdateMode.Selected && prodList.Count == 0))
                    {
                        // nothing to auto-update, but new message should send each day
                        if (initalScanAfterStartup || outdatedApplications.Count > lastOutdatedAppsCount)
                        {
                            // The first qualifying scan after startup always notifies; later scans
                            // need a higher outdated count than the stored one to use this branch.
                            initalScanAfterStartup = false;
                            lastOutdatedAppsCount = outdatedApplications.Count;
                            // The count message is replaced by the single-app message when exactly
                            // one app is outdated; for example, with 1 app named X the text names
                            // X instead of saying "1".
                            string notificationMessage = Invoker.InvokeLocalizedMessage("global.notification.numOutdated", outdatedApplications.Count);

                            if (outdatedApplications.Count == 1)
                            {
                                notificationMessage = Invoker.InvokeLocalizedMessage(
                                    "global.notification.OneOutdated",
                                    outdatedApplications[0].DisplayName);
                            }

                            if (!string.IsNullOrWhiteSpace(notificationMessage))
                            {
                                // When IsSpotlightActivated is true, the count and the first
                                // display name are joined by the literal marker and sent over the
                                // pipe, and only in the test group; in the other group no message
                                // is sent at all.
                                if (Helper.IsSpotlightActivated())
                                {
                                    if (Helper.IsSpotlightExperimentGroupIsTest())
                                    {
                                        SendSpotlightMessageAsync(outdatedApplications.Count + "*FORTYTWO*" + outdatedApplications[0].DisplayName);
                                    }
                                }
                                else
                                {
                                    SendLauncherMessageAsync(notificationMessage);
                                }
                            }
                        }
                        else
                        {
                            // Without a higher count, a notification still goes out when the
                            // stored NotificationNotice differs from today's day of year; the
                            // toast and launcher paths call SaveNotificationTimeStamp after
                            // sending.
                            if (ProductSettings.Instance.Setting.NotificationNotice != DateTime.Now.DayOfYear)
                            {
                                // The stored count is refreshed here too, but
                                // initalScanAfterStartup is left as it is on this path.
                                lastOutdatedAppsCount = outdatedApplications.Count;
                                string notificationMessage = Invoker.InvokeLocalizedMessage("global.notification.numOutdated", outdatedApplications.Count);

                                if (outdatedApplications.Count == 1)
                                {
                                    notificationMessage = Invoker.InvokeLocalizedMessage(
                                        "global.notification.OneOutdated",
                                        outdatedApplications[0].DisplayName);
                                }

                                if (!string.IsNullOrWhiteSpace(notificationMessage))
                                {
                                    if (Helper.IsSpotlightActivated())
                                    {
                                        if (Helper.IsSpotlightExperimentGroupIsTest())
                                        {
                                            SendSpotlightMessageAsync(outdatedApplications.Count + "*FORTYTWO*" + outdatedApplications[0].DisplayName);
                                        }
                                    }
                                    else
                                    {
                                        SendLauncherMessageAsync(notificationMessage);
                                    }
                                }
                            }
                        }
                        Logger.Debug("SWU Service: no auto-update required");
                    }
                    else
                    {
                        // Tracked before any update starts, with the outdated count of the whole
                        // scan, also when only the selected apps are updated.
                        AARRREventTracker.GetInstance().FeatureUsed("UpdateSoftwareRequest", new Dictionary<string, object> { { "kind", "update_auto" },
                                                                                                                              { "outdated_software", outdatedApplications.Count}});
                        // Automatic mode updates every outdated app; any other mode that gets this
                        // far updates prodList, which cannot be empty here when the mode is
                        // Selected.
                        if (autoUpdateMode == ProductSettingsEntity.ProductAutoUpdateMode.Automatic)
                        {
                            Logger.Debug("SWU Service: trigger auto updates for all outdated apps [{0}]", outdatedApplications.Count);
                            // Same one-versus-many choice as the notify-only path: with 4 outdated
                            // apps the text carries 4, and with 1 app it carries that app's name.
                            string notificationMessage = Invoker.InvokeLocalizedMessage(
                                "global.notification.automaticUpdateAll",
                                outdatedApplications.Count);

                            if (outdatedApplications.Count == 1)
                            {
                                notificationMessage = Invoker.InvokeLocalizedMessage(
                                    "global.notification.automaticUpdateOne",
                                    outdatedApplications[0].DisplayName);
                            }

                            if (!string.IsNullOrWhiteSpace(notificationMessage))
                            {
                                if (Helper.IsSpotlightActivated())
                                {
                                    if (Helper.IsSpotlightExperimentGroupIsTest())
                                    {
                                    }
                                }
                                else
                                {
                                    SendLauncherMessageAsync(notificationMessage);
                                }
                            }
                            // Passes no job id and reports progress through CallbackJobProgress,
                            // so a registered client sees progress from automatic updates as well.
                            executer.BeginUpdateApplicationsAsync(null, CallbackJobProgress, outdatedApplications, true, true, -1);

                        }
                        else
                        {
                            // Reached for Paid licenses whose mode is neither Manual nor Automatic
                            // and, when Selected, has at least one match; the message carries
                            // prodList.Count, not the full outdated count.
                            Logger.Debug("SWU Service: trigger auto updates for selected apps [{0}]", prodList.Count);
                            string notificationMessage = Invoker.InvokeLocalizedMessage(
                                "global.notification.automaticUpdateSel",
                                prodList.Count);

                            if (!string.IsNullOrWhiteSpace(notificationMessage))
                            {
                                if (Helper.IsSpotlightActivated())
                                {
                                    if (Helper.IsSpotlightExperimentGroupIsTest())
                                    {
                                    }
                                }
                                else
                                {
                                    SendLauncherMessageAsync(notificationMessage);
                                }
                            }
                            executer.BeginUpdateApplicationsAsync(null, CallbackJobProgress, prodList, true, true, -1);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any failure here is only logged; the scan result stays in the executer and the
                // next scheduler round scans again.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Get list of installed applications async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="applicationTypes"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string ListOfInstalledApplicationsAsync(string id, EApplicationTypes applicationTypes, int timeout)
        {
            try
            {
                // Schedules a read of the installed list filtered by applicationTypes and returns
                // its job id, or null when scheduling throws.
                return executer.ListOfInstalledApplicationsAsync(id, CallbackJobProgress, applicationTypes, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Change product async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="serializedProduct"></param>
        /// <param name="type"> 1 - modify, 2 - repair</param>
        /// <param name="silent"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string ChangeProductAsync(string id, string serializedProduct, int type, bool silent, int timeout)
        {
            try
            {
                // Deserialization errors and executer errors both end in the catch and return
                // null, so a null id means no job exists. The int type is cast straight to
                // EProductModficationType.
                var product = Helper.DeserializeObject<Product>(serializedProduct);
                return executer.ChangeProductAsync(id, CallbackJobProgress, product, (EProductModficationType)type, silent, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Install product async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="serializedProduct"></param>
        /// <param name="silent"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string InstallProductAsync(string id, string serializedProduct, bool silent, int timeout)
        {
            try
            {
                // The product arrives as serialized text in plain form; only
                // DownloadProductAndInstallAsync expects a compressed payload.
                var product = Helper.DeserializeObject<Product>(serializedProduct);
                return executer.InstallProductAsync(id, CallbackJobProgress, product, silent, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Download application and install async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="serializedProduct"></param>
        /// <param name="destinationPath"></param>
        /// <param name="silent"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string DownloadProductAndInstallAsync(string id, string serializedProduct, string destinationPath, bool silent, int timeout)
        {
            try
            {
                // Unlike the other job calls, the payload is first passed through
                // Helper.DecompressString and only then deserialized, so clients must send the
                // compressed form here.
                var product = Helper.DeserializeObject<Product>(Helper.DecompressString(serializedProduct));
                return executer.DownloadProductAndInstallAsync(id, CallbackJobProgress, product, destinationPath, true, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Download application async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="serializedProduct"></param>
        /// <param name="destinationPath"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string DownloadProductAsync(string id, string serializedProduct, string destinationPath, int timeout)
        {
            try
            {
                var product = Helper.DeserializeObject<Product>(serializedProduct);
                // Schedules the download into destinationPath and returns its job id; a bad
                // payload or an executer error returns null.
                return executer.DownloadProductAsync(id, CallbackJobProgress, product, destinationPath, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        #endregion

        #region ISoftwareUpdater

        /// <summary>
        /// Returns the static instance set by the constructor, or null before the service has been
        /// constructed.
        /// </summary>
        public static ISoftwareUpdater GetInstance()
        {
            return instance;
        }



        /// <summary>
        /// Scan driver list async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string ScanListOfDriversAsync(string id, int timeout)
        {
            try
            {
                // Driver scans follow the same pattern as application scans: the id is returned
                // for StartJob and the result getters, and null on error.
                return executer.ScanInstalledDriversAsync(id, CallbackJobProgress, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Get driver list async
        /// </summary>
        /// <param name="id"></param>
        /// <param name="applicationTypes"></param>
        /// <param name="timeout"></param>
        /// <returns>string</returns>
        public string ListOfInstalledDriversAsync(string id, EApplicationTypes applicationTypes, int timeout)
        {
            try
            {
                return executer.ListOfInstalledDriversAsync(id, CallbackJobProgress, applicationTypes, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }


        /// <summary>
        /// Starts asynchron driver update
        /// </summary>
        /// <param name="id"></param>
        /// <param name="serializedProduct"></param>
        /// <param name="silent"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public string UpdateDriversAsync(string id, string serializedProduct, bool silent, int timeout)
        {
            try
            {
                // The payload is a serialized list of products, so several drivers go into one job
                // with one id.
                var drivers =
                    Helper.DeserializeObject<List<Product>>(serializedProduct);
                return executer.UpdateDriversAsync(id, CallbackJobProgress, drivers, silent, true, timeout);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }


        /// <summary>
        /// Trigger execution of an already scheduled job with id = id
        /// </summary>
        /// <param name="id"></param>
        /// <returns>True if job was scheduled</returns>
        public bool StartJob(string id)
        {
            try
            {
                // Returns false both when the executer refuses the id and when it throws, so the
                // caller cannot tell these two apart.
                return executer.StartJob(id);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }


        /// <summary>
        /// Cancel an actual running thread with all its underlying
        /// </summary>
        /// <myparam name="jobId"></param>
        /// <returns>True on success - no issue with aborting the job</returns>
        public bool Cancel(string jobId)
        {
            try
            {
                Logger.Debug("Cancel job: {0}", jobId);
                // The executer decides what cancelling involves; exceptions are logged and
                // reported as false.
                return executer.CancelJob(jobId);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Serialization
        /// Job Result (IEnumerable of objects) is returned as it is. Take care
        /// when result is null, just return null, no string here
        /// </summary>
        /// <myparam name="jobId"></param>
        /// <returns>List of Job result or null if some error is occurred or timeout</returns>
        public IEnumerable<object> GetJobResult(string jobId)
        {
            try
            {
                // Returns null both when no job has this id and when its result is not an
                // IEnumerable<object>, so null does not mean an empty result.
                IJobObject res = executer.GetJob(jobId);
                if (res != null)
                {
                    Logger.Info("Service GetJobResult jobId=" + res.Id);
                    var resultEnumerable = res as IJobObjectResult<IEnumerable<object>>;
                    if (resultEnumerable != null)
                    {
                        // Count() enumerates the result once for the log; a null Result throws
                        // there, reaches the catch and the method returns null.
                        Logger.Info(@"Count of IJobObjectResult<object> result Count== " +
                                    resultEnumerable.Result.Count());
                        return resultEnumerable.Result;
                    }
                    else
                    {
                        Logger.Info("IJobObjectResult<object> result == null");
                        return null;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }


        /// <summary>
        /// Serialization
        /// Serialize the Job Result (IEnumerable<ProductInfo> or IEnumerable<ConfigurationInfo>) on server side,
        /// split data to 64k String chunks
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="index">chunk index</param>
        /// <returns>serialized JobResultPart strings, null if all results are returned</returns>
        public string GetSerializedJobResult(string jobId, int index)
        {
            try
            {
                // The job is looked up again on each call, so every chunk is cut from the job's
                // SerializedResult as it is at that moment.
                IJobObject res = executer.GetJob(jobId);

                if (res == null)
                {
                    Logger.Error("Job is null: " + jobId + " index: " + index);
                    return null;
                }
                else
                {
                    string fullResult = res.SerializedResult;
                    if (fullResult != null)
                    {
                        // Chunk size in characters. Example with 150000 characters: index 0 covers
                        // 0 to 63999, index 1 covers 64000 to 127999, index 2 covers the last
                        // 22000, and index 3 starts at 192000, beyond the end, so it returns null
                        // and the client stops.
                        const int packetSize = 64000;

                        // An empty result returns null for index 0. A negative index makes
                        // Substring throw, which reaches the catch and also returns null.
                        if (index * packetSize >= fullResult.Length)
                        {
                            return null;
                        }
                        return fullResult.Substring(index * packetSize, Math.Min(packetSize, fullResult.Length - index * packetSize));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        public string GetSerializedJobResultType(string jobId)
        {
            try
            {
                IJobObject res = executer.GetJob(jobId);
                // An unknown id gives a null job, and the member access throws into the catch, so
                // the caller gets null, the same as a job without a result type.
                return res.ResultType != null ? res.ResultType.ToString() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Get the information about the last scan
        /// </summary>
        /// <returns>LastScanInfo or null on error</returns>
        public LastScanInfo GetLastScanInfo()
        {
            try
            {
                // Passes the executer's last-scan record through; errors become null.
                return executer.GetLastScanInfo();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Get Job progress
        /// </summary>
        /// <myparam name="allJobs"></param>
        /// <returns>List of JobProgress</returns>
        public IEnumerable<ClientJobObject> GetListOfJobs(bool allJobs)
        {
            try
            {
                // allJobs is passed on unchanged; the executer decides which jobs each value
                // includes.
                return executer.GetListOfJobs(allJobs);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Count of the update jobs that are running
        /// </summary>
        /// <returns>Count of running update jobs, 0 on error</returns>
        public int CountOfRunningUpdateJobs()
        {
            try
            {
                // An error returns 0, the same value as no running jobs.
                return executer.CountOfRunningUpdateJobs();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return 0;
        }

        /// <summary>
        /// This methods registers a callback to the client that can be used by the server later on
        /// to communicate with the client.
        /// It also subscribes to events that the channel is closing or is going to fault.
        /// </summary>
        /// <returns></returns>
        public bool RegisterCallback()
        {
            try
            {
                Logger.Info("RegisterCallback!");
                // Only the channel of the current WCF call is kept, so a later registration
                // replaces an earlier client. Outside a WCF call OperationContext.Current is null,
                // which throws and returns false.
                callbackChannel =
                    OperationContext.Current.GetCallbackChannel<ISoftwareUpdaterServiceCallback>();
                // Closing and faulting clear the stored channel, and progress and messages are
                // then dropped until RegisterCallback is called again.
                OperationContext.Current.Channel.Closing += ChannelClosing;
                OperationContext.Current.Channel.Faulted += ChannelFaulted;

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Retrieve the license of the user
        /// </summary>
        public SwuLicenseStatus RetrieveLicenseInformation()
        {
            SwuLicenseStatus swuLicenseStatus = null;

            try
            {
                // On any failure the catch puts in a default "swu" status, so callers get an
                // object unless the provider itself returns null.
                swuLicenseStatus = _licenseProvider.GetUserLicence();

                Logger.Info($"RetrieveLicenseInformation(). SWU License is: {swuLicenseStatus}");
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error retrieving license.");
                Logger.Warn("Putting default license");
                swuLicenseStatus = new SwuLicenseStatus("swu");
            }
            finally
            {
                // The finally block runs on both paths, so the tracker and
                // LicenseInformationSingleton always receive the status this call produced. A null
                // status makes the check below throw into its own catch.
                Tracker.Instance.LicenseInfo = swuLicenseStatus;
                LicenseInformationSingleton.Instance.LicenseStatus = swuLicenseStatus;

                //Check if paid but expired, then get free
                //This is needed, because current QuickAction backend return latest license
                try
                {
                    // A Paid status whose expiration is already past is turned to Free in place.
                    // The tracker and the singleton were both given this same object above, so
                    // both see the change.
                    if (LicenseInformationSingleton.Instance.LicenseStatus.LicenseType == Dalrotia.SoftwareUpdater.Core.Licensing.LicenseTypes.Paid &&
                        LicenseInformationSingleton.Instance.LicenseStatus.ExpirationDate < DateTime.Now)
                    {
                        Logger.Warn("License Paid but expired, return to Free License");

                        LicenseInformationSingleton.Instance.LicenseStatus.LicenseType = LicenseTypes.Free;
                        Tracker.Instance.LicenseInfo.LicenseType = LicenseTypes.Free;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Error license expiration date check");
                }
            }

            return swuLicenseStatus;
        }

        /// <summary>
        /// Remaining hours of a paid license
        /// </summary>
        public int GetLicenseRemainingHours()
        {
            if (LicenseInformationSingleton.Instance.LicenseStatus != null &&
                LicenseInformationSingleton.Instance.LicenseStatus.LicenseType == LicenseTypes.Paid)
            {
                // Rounds up and never goes below zero: 10.2 hours left gives 11, and an expiry 3
                // hours ago gives 0.
                return Math.Max(0, (int)Math.Ceiling((LicenseInformationSingleton.Instance.LicenseStatus.ExpirationDate - DateTime.UtcNow).TotalHours));
            }

            return 0;
        }

        /// <summary>
        /// Refresh the license after an activation and check whether it is paid
        /// </summary>
        /// <param name="otc"></param>
        /// <returns>True if the license is paid</returns>
        public bool ActivateOtc(string otc)
        {
            Logger.Debug("ActivateOtc by Acp: called");
            // Re-reads the license, including the expired-Paid downgrade, and reports whether it
            // is Paid now; the otc text itself is not sent anywhere here.
            RetrieveLicenseInformation();
            Logger.Debug(LicenseInformationSingleton.Instance.LicenseStatus.LicenseType == LicenseTypes.Paid
                ? "ActivateOtc by Acp: License query returned a paid license"
                : "ActivateOtc by Acp: License query returned a free license - should be paid");
            return LicenseInformationSingleton.Instance.LicenseStatus.LicenseType == LicenseTypes.Paid;
        }

        /// <summary>
        /// Backgroundthread for callbacks
        /// </summary>
        public void CallbackJobProgress(IJobProgress jobProgress)
        {
            //Send data back to softwareUpdater
            try
            {
                // Does nothing while no client is registered. Copying into a JobProgress gives the
                // serializer a concrete type whatever the executer's implementation of
                // IJobProgress is.
                if (jobProgress != null && callbackChannel != null)
                {
                    JobProgress progress = new JobProgress(jobProgress.Id);
                    Helper.CopySameProperties(jobProgress, progress);
                    string jsonResult = Helper.SerializeObject<JobProgress>(progress);
                    callbackChannel.OnCallbackJobProgressToLayer(jsonResult);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from a client that went away, clears the channel so
                // later progress stops trying it until the next RegisterCallback.
                if (callbackChannel != null)
                {
                    Logger.Info("CallbackJobProgress: callback channel disappears.");
                    Logger.Error("CallbackJobProgress: Exception: {0} ", ex.Message);
                    callbackChannel = null;
                }
                else
                {
                    Logger.Error("CallbackJobProgress: Exception: {0}, and there were no callback channel ", ex.Message);
                }
            }
        }

        /// <summary>
        /// Start fast scan in the background
        /// </summary>
        public void StartBackgroundScan()
        {
            // starting background scan from old swu UI is not allowed
            if (Helper.IsSpotlightUsingNewWCFAPI())
            {
                Logger.Info("SWU Service: NOT triggering background scan, New WCF API is in use");
                return;
            }

            Logger.Info("SWU Service: trigger background scan");

            // Uses the fixed id "#Scan#", no timeout (-1) and CallbackBackgroundScanEnd as the
            // progress handler, then starts the job at once instead of waiting for a client's
            // StartJob.
            string jobId = executer.ScanListOfApplicationsAsync("#Scan#", CallbackBackgroundScanEnd, true, -1, LicenseInformationSingleton.Instance.LicenseStatus);
            executer.StartJob(jobId);

            Logger.Info("SWU Service: trigger background scan - DONE");
        }

        /// <summary>
        /// Download new software updater configuration
        /// </summary>
        public void DownloadConfigFileAsync()
        {
            try
            {
                // Fire and forget: whether a new configuration was downloaded is discarded, and
                // the outer catch only covers starting the task.
                Task.Factory.StartNew(() =>
                {
                    executer.DownloadConfigFile(false);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Check for update package on server
        /// </summary>

        public bool ServerUpdatePackageAvailable()
        {
            try
            {
                // Returns true when the checker finds a package for the current license; an error
                // gives false, the same as no package.
                var checker = new UpdateChecker();

                /* quick action call */
                var updatePackageInfo = checker.GetUpdatePackageInfo(LicenseInformationSingleton.Instance.LicenseStatus);

                return updatePackageInfo != null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Start self Update Temp is in UpdateChecker.TempFileLocation
        /// </summary>
        public void TriggerSelfUpdateAsync()
        {
            try
            {
                // Runs TriggerSelfUpdate with waitForClosing set, so the client gets no return
                // code, only the general messages sent along the way.
                Task.Factory.StartNew(() =>
                {
                    // wait for closing
                    TriggerSelfUpdate(true);
                });
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Start self Update Temp is in UpdateChecker.TempFileLocation
        /// </summary>
        /// <myparam name="waitForClosing"></param>
        /// <returns>0-OK,1-Err</returns>
        public int TriggerSelfUpdate(bool waitForClosing)
        {
            try
            {
                Logger.Info("SWU Service: User trigger self update");

                // One message object is shared by the download-state handler and the final report,
                // and each change is sent with OnGeneralMessage.
                GeneralMessageArg msg = new GeneralMessageArg { MessageType = EMessageType.General };

                UpdateChecker checker = new UpdateChecker();
                // Downloading, Finished and Failed each set their own message; any other state
                // resends the message the object already holds.
                checker.DownloadStateChanged += (sender, state) =>
                {
                    switch (state)
                    {
                        case EJobState.Downloading:
                            msg.Message = EMessage.SelfUpdateDownload; //while downloading new version
                            break;

                        case EJobState.Finished:
                            msg.Message = EMessage.SelfUpdateDownloadFinished; //when the download is finished
                            break;

                        case EJobState.Failed:
                            msg.Message = EMessage.SelfUpdateDownloadFailed; //when the download failed
                            break;
                    }

                    OnGeneralMessage(this, msg);
                };

                //user triggered update
                int ret = checker.UserTriggeredSelfUpdate(LicenseInformationSingleton.Instance.LicenseStatus, waitForClosing);
                // Return codes: 0 means no update, 1 depends on waitForClosing (error when
                // waiting, a close request otherwise), and any other value is reported as an
                // unknown error. An exception returns -1 without sending the final message.
                if (ret == 0)
                {
                    msg.Message = EMessage.SelfUpdateNoUpdate;
                    Logger.Info("SWU Service: User trigger self update but no update available, all ok!");
                }
                else if (ret == 1)
                {
                    if (waitForClosing)
                    {
                        msg.Message = EMessage.SelfUpdateUnknownError;
                        Logger.Info("SWU Service: User trigger self update - Failde, timeout by waiting!");
                    }
                    else
                    {
                        // Here we can send a message box to close the running UI by user selection!
                        msg.Message = EMessage.SelfUpdateClose;
                        Logger.Info("SWU Service: User trigger self update - message to close app");
                    }
                }
                else
                {
                    msg.Message = EMessage.SelfUpdateUnknownError;
                    Logger.Info("SWU Service: User trigger self update - Failed");
                }

                OnGeneralMessage(this, msg);

                return ret;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return -1;
        }

        /// <summary>
        /// Genarete data package for further investigation on the user device
        /// </summary>
        /// <param name="desktopPath"></param>
        public bool TriggerDataPackager(string desktopPath)
        {
            Logger.Info("SWU Collector: Collecting the packages!");
            try
            {
                // Collects data into desktopPath; success and failure are reported only as true or
                // false, with the error message logged.
                var collector = new MainCollector();
                collector.Collect(desktopPath);
            }
            catch (Exception ex)
            {
                Logger.Error("Error at collecting! " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Buffers content per file across calls and returns the buffered length, 0 after writing,
        /// or -1 on error. Example: "abc" then "de" without saveNow return 3 and 5; "f" with
        /// saveNow writes "abcdef" and returns 0. The entry is dropped only after a successful
        /// write, so after a failed write the next call still appends to the old text.
        /// </summary>
        public int AddContentToFileAndSaveSecure(string file, string content, bool appendOnly, bool saveNow)
        {
            try
            {
                Logger.Debug<string, bool>("Filename: {0} - AppendOnly: {1}", file, appendOnly);

                if (!bigFileContent.ContainsKey(file))
                {
                    bigFileContent.TryAdd(file, string.Empty);
                }

                bigFileContent[file] += content;

                if (saveNow)
                {
                    // The file is written read-only through FileSecurityExtension, and appendOnly
                    // is passed on to decide whether the existing file is added to.
                    FileSecurityExtension.WriteFileAsReadOnly(file, bigFileContent[file], appendOnly);
                    bigFileContent.TryRemove(file, out _);
                    return 0;
                }
                else
                {
                    return bigFileContent[file].Length;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return -1;
            }
        }

        /// <summary>
        /// Get the license owner name
        /// </summary>
        /// <returns></returns>
        public string GetRegisteredUser()
        {
            try
            {
                var userInfo = new LauncherUserInfo();

                // Returns an empty string when there is no profile or the first name is blank.
                // Otherwise only the first word is returned: "  Anna Maria " gives "Anna".
                if (_licenseProvider.GetProfileData() == null)
                {
                    return string.Empty;
                }
                userInfo.UserFirstName = _licenseProvider.GetProfileData().FirstName;
                userInfo.UserLastName = _licenseProvider.GetProfileData()?.LastName;
                if (string.IsNullOrWhiteSpace(userInfo.UserFirstName))
                {
                    return string.Empty;
                }

                var splittedValues = userInfo.UserFirstName.Trim().Split(' ');

                return $"{splittedValues[0]}".Trim();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return string.Empty;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Implement IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference.
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second call skip all the work; it is set after the try, so a
            // failure in the middle still marks the object as disposed.
            if (!disposed)
            {
                try
                {
                    Logger.Info("Begin Dispose");
                    // If disposing equals true, dispose all managed
                    // and unmanaged resources.
                    if (disposing)
                    {
                        // Dispose managed resources.
                        if (executer != null)
                        {
                            // The executer is disposed only on the direct Dispose path; the
                            // scheduler, launcher controller and pipe hosts below are released on
                            // either path.
                            executer.Dispose();
                        }
                    }

                    // A null scheduler means the releases below have already run, so the method
                    // returns before touching them.
                    if (scheduler == null)
                    {
                        return;
                    }

                    // Release unmanaged resources. If disposing is false,
                    // only the following code is executed.
                    scheduler.ActionHandler -= ExecutePeriodicActions;
                    // Detaching first keeps ExecutePeriodicActions from being raised while the
                    // scheduler is being torn down.
                    scheduler.Dispose();
                    scheduler = null;

                    if (launcherGuiController != null)
                    {
                        launcherGuiController.Stop();
                        launcherGuiController = null;
                    }

                    // Closing the hosts ends the named-pipe endpoints opened by
                    // StartSpotlightServices.
                    oldWcfApiHost?.Close();
                    newWcfApiHost?.Close();
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }

            // Note disposing has been done.
            disposed = true;
        }

        #endregion

        #region SpotlightService

        private System.ServiceModel.ServiceHost oldWcfApiHost;

        private System.ServiceModel.ServiceHost newWcfApiHost;

        /// <summary>
        /// Bit flags: Domain|Private is 3 and Domain|Public is 5, so combined values are tested
        /// with bitwise checks, not by equality with a single member.
        /// </summary>
        public enum Profiles
        {
            Domain = 0x01,
            Private = 0x02,
            DomainPrivate = (Domain | Private),
            Public = 0x04,
            DomainPublic = (Domain | Public)
        }

        /// <summary>
        /// The flag is set only after both hosts opened, because an exception from either Open
        /// leaves this method before reaching it.
        /// </summary>
        private void StartSpotlightServices()
        {
            StartSpotlightOldWcfApiServices();
            StartSpotlightNewWcfApiServices();
            Helper.SetSwuUsingNewWCFAPIFlag();
        }

        private void StartSpotlightOldWcfApiServices()
        {
            // The endpoint name ends with Helper.GetMacGuid(), so the full pipe address is the /2
            // base plus that name; clients must build the same value.
            oldWcfApiHost = new System.ServiceModel.ServiceHost(typeof(SwuSpotlightService), new Uri("net.pipe://localhost/2"));
            oldWcfApiHost.AddServiceEndpoint(typeof(ISwuSpotlightService), new NetNamedPipeBinding(), "SwuSpotlightService" + Helper.GetMacGuid());
            Logger.Info("SWU-Spotlight Started: " + Helper.GetMacGuid());
            oldWcfApiHost.Open();
        }

        private void StartSpotlightNewWcfApiServices()
        {
            // Unlike the /2 host, this endpoint name is fixed, under the /4 base address.
            newWcfApiHost = new System.ServiceModel.ServiceHost(typeof(SpotlightIntegratedSwuService), new Uri("net.pipe://localhost/4"));
            newWcfApiHost.AddServiceEndpoint(typeof(ISpotlightIntegratedSwuService), new NetNamedPipeBinding(), "SpotlightIntegratedSwuService");
            Logger.Info("New WCF API SWU-Spotlight Started");
            newWcfApiHost.Open();
        }

        /// <summary>
        /// Register the communication over ACP and start the launcher gui controller
        /// </summary>
        /// <param name="messageBroker"></param>
        /// <returns>True if the registration succeeded</returns>
        private bool InitQuickActionsForConnect(IAcpMessageBroker messageBroker)
        {
            try
            {
                Logger.Warn("Try to init ACP !");
                // The broker is cast with as, so a broker of another type gives the handler a null
                // MessageBroker instead of an exception here.
                _acpHandler = new AcpHandler { MessageBroker = messageBroker as AcpMessageBroker };
                // When registration fails, no launcher controller is created and executer status
                // messages are not forwarded, but the handler stays assigned.
                if (!_acpHandler.RegisterConnectCommunication())
                {
                    return false;
                }

                launcherGuiController = new LauncherGuiController(this, _acpHandler);
                launcherGuiController.Initialize();
                // Wired only after Initialize has run, so status messages never reach a controller
                // that is not set up yet.
                executer.StatusMessage += launcherGuiController.StatusMessageHandler;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Send a notification to the Spotlight UI, tries up to three times
        /// </summary>
        /// <param name="message"></param>
        public void SendSpotlightMessageAsync(string message)
        {
            // Up to three attempts, each with a fresh channel factory and one-minute timeouts and
            // no pause between them. The pipe address again ends with Helper.GetMacGuid(), and
            // InstanceContext(this) lets the receiver answer through NotifyClient.
            Task.Factory.StartNew(() =>
            {
                lock (_spotlightNotificationLock)
                {
                    bool sent = false;
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            var address = new EndpointAddress(
                                new Uri("net.pipe://localhost/3/SwuSpotlightNotificationService" + Helper.GetMacGuid()),
                                EndpointIdentity.CreateUpnIdentity("host/localhost"));
                            var binding = new NetNamedPipeBinding
                            {
                                OpenTimeout = TimeSpan.FromMinutes(1),
                                SendTimeout = TimeSpan.FromMinutes(1),
                                CloseTimeout = TimeSpan.FromMinutes(1),
                                ReceiveTimeout = TimeSpan.FromMinutes(1)
                            };

                            using (var channelFactory = new DuplexChannelFactory<ISwuNotificationService>(new InstanceContext(this), binding, address))
                            {
                                channelFactory.CreateChannel().SendNotification(message);
                            }

                            // Reached only when SendNotification returned and the factory was
                            // closed without an exception; any exception moves on to the next
                            // attempt.
                            sent = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            Logger.Warn(ex, "Notification to Spotlight cannot be sent. #Tried:" + (attempt + 1));
                        }
                    }

                    if (!sent)
                    {
                        Logger.Error("Notification to Spotlight cannot be sent");
                        return;
                    }

                    Logger.Info("Notification to Spotlight has been sent");
                }
            });
        }

        /// <summary>
        /// Spotlight's one-way answer on the notification channel; the notification is already
        /// sent when it arrives, so nothing is left to do.
        /// </summary>
        public void NotifyClient()
        {
            Logger.Debug("Spotlight notified the client");
        }

        #endregion

        #region Self Update

        /// <summary>
        /// True until the first notify-only notification after startup resets it in
        /// CallbackBackgroundScanEnd.
        /// </summary>
        private bool initalScanAfterStartup = true;
        /// <summary>
        /// Check max every 24 hours the upgrade on server if an upgrade exists -> Start update in background
        /// </summary>
        private bool CheckSelfUpdate()
        {
            Logger.Info("SWU Service: Checking for self update");

            // True means a self update was started; the scheduler round then skips the background
            // scan.
            var checker = new UpdateChecker();

            //Download and start the server package
            var selfUpdateStarted = checker.CheckAndStartSelfUpdate(LicenseInformationSingleton.Instance.LicenseStatus);

            Logger.Info("SWU Service: Checking for self update - DONE");

            return selfUpdateStarted;
        }

        #endregion

        #region Periodic Actions

        /// <summary>
        /// Scheduler operations
        /// </summary>
        private void ExecutePeriodicActions(object sender, EventArgs e)
        {
            // Order of one round: license, experiment, bundle, daily heartbeat, configuration,
            // download folder, then either a self update or a scan. Steps with no catch of their
            // own, such as DownloadConfigFile, SanitizeDownloadFolder and CheckSelfUpdate, end the
            // round when they throw.
            try
            {
                ValidateLicenseStatus();

                CheckExperimentsAndTriggerFunnelTracking();

                RefreshBundleInformationInRegistry();

                // Compares only the day of year, so the heartbeat is tried on the first round of
                // each new day and again on later rounds until the timestamp is saved.
                if (ProductSettings.Instance.Setting.HeartBeatNotice != DateTime.Now.DayOfYear)
                {
                    // On a first-ever heartbeat this blocks the round for a minute before the
                    // regular heartbeat below is sent.
                    SendFirstHeartBeatEventIfNeeded();
                    TriggerMixpanelAndAARRRFunnelTracking();
                }

                Logger.Info("SWU Service: Checking for new configuration");

                Logger.Info(executer.DownloadConfigFile(false) ? "SWU Service: Configuration file updated" : "SWU Service: No new configuration downloaded");

                SanitizeDownloadFolder();

                // The background scan runs only when no self update was started in this round.
                if (CheckSelfUpdate() == false)
                {
                    Logger.Debug("Busy flag, Current state: [{0}]",
                        GlobalSemaphoreHelper.IsBusy());

                    //Scan every 24 hours for new installed software
                    StartBackgroundScan();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private void RefreshBundleInformationInRegistry()
        {
            string bundle = null;
            string download = null;
            try
            {
                // Only the first item of the reply is read; a null reply or an empty list leaves
                // both values null.
                Dalrotia.Acp.Messages.JsonApi.CollectionResponse<Dalrotia.SoftwareUpdater.Core.Bundle.DataObjects.Response> jsonListOfBundleAttributes = _acpHandler.GetBundleAndDownloadSource();
                Logger.Debug($"Bundle Response: {jsonListOfBundleAttributes?.PayloadData.ToJson()}");
                Logger.Debug($"Bundle: {jsonListOfBundleAttributes?.Payload?.Data?.FirstOrDefault()?.Attributes?._BundleId}");
                Logger.Debug($"Download: {jsonListOfBundleAttributes?.Payload?.Data?.FirstOrDefault()?.Attributes?._DownloadSource}");
                bundle = (jsonListOfBundleAttributes?.Payload?.Data?.FirstOrDefault())?.Attributes?._BundleId;
                download = (jsonListOfBundleAttributes?.Payload?.Data?.FirstOrDefault())?.Attributes?._DownloadSource;
                // Uses the 32-bit registry view and does not create the key, so a missing key
                // means nothing is written.
                using (RegistryKey regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"Software\Dalrotia\SoftwareUpdater", true))
                {
                    // Blank values are skipped, so an empty reply keeps the values already stored
                    // in the registry.
                    if(bundle != null && bundle.Trim() != String.Empty)
                        regKey?.SetValue("bundle", bundle);
                    if (download != null && download.Trim() != String.Empty)
                        regKey?.SetValue("download", download);
                }
            }
            catch (Exception e)
            {
                // Only logged: the service's start and the scheduler's round go on without the bundle.
                Logger.Debug(e, "RefreshBundleInformationInRegistry");
            }
        }

        /// <summary>
        /// The timestamp is saved last, so if either heartbeat throws it is not stored and the
        /// day-of-year check retries on the next round.
        /// </summary>
        private static void TriggerMixpanelAndAARRRFunnelTracking()
        {
            try
            {
                Logger.Info("SWU Service: License scheduled update: {0}", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString());

                //Send heartbeat to aarrr
                Logger.Debug("Start aarrr heartbeat");
                AARRREventTracker.GetInstance().Heartbeat();
                Logger.Debug("End aarrr heartbeat");

                //Send Heartbeat
                Logger.Debug("Start mixpanel heartbeat");
                //param> LicenseType LicenseType.ToString()
                Tracker.Instance.SendEventAsync(EventType.UpdaterHeartBeat, new Dictionary<string, object>
                {
                    { "ProductVersion", ProductInfo.CurrentVersion },
                    { "LicenseType", LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString() }
                });
                Logger.Debug("End mixpanel heartbeat");

                //Save timestamp to config
                ProductSettings.Instance.SaveHeartBeatTimeStamp();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Runs only while HeartBeatNotice is still 0 and always reports "Free", whatever the
        /// actual license type is.
        /// </summary>
        private static void SendFirstHeartBeatEventIfNeeded()
        {
            //Send first heartbeat for free version, because free users don't get the wizard
            if (ProductSettings.Instance.Setting.HeartBeatNotice == 0)
            {
                try
                {
                    Logger.Info("SWU Service: First Free heartbeat");

                    //Send Heartbeat
                    Logger.Debug("Start mixpanel heartbeat");
                    //param> LicenseType free
                    Tracker.Instance.SendEventAsync(EventType.UpdaterHeartBeat, new Dictionary<string, object>
                    {
                        { "ProductVersion", ProductInfo.CurrentVersion },
                        { "LicenseType", "Free" }
                    });
                    Logger.Debug("End First Free heartbeat");

                    //HearBeat sent... wait a minute
                    Thread.Sleep(60000);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        private static void SanitizeDownloadFolder()
        {
            // Runs on every scheduler round; what the sanitizer removes is decided inside
            // DownloadFolderSanitizer.
            DownloadFolderSanitizer sanitizer = new DownloadFolderSanitizer();
            sanitizer.Sanitize();
        }


        private void CheckExperimentsAndTriggerFunnelTracking()
        {
            try
            {
                // Skipped entirely when IsSpotlightActivated is true, so the cached reply and the
                // tracker id keep their old values.
                if (Helper.IsSpotlightActivated() == false)
                {
                    Logger.Debug("Start checking for experiment");
                    lock (_experimentMemoryFieldsChangeLock)
                    {
                        // Fetches with no experiment id and the last language, then records the
                        // key as null. A later RunABExperiment(null, sameLang) can therefore reuse
                        // this reply instead of asking the backend again.
                        latestABBackendResponse = _acpHandler.RunABExperiment(null, latestABLangId);
                        Logger.Debug($"latestABBackendResponse.PayloadData: {latestABBackendResponse?.PayloadData?.ToJsv()}");
                        latestABExperiment = null;
                        GetCurrentExperimentIdAndSetToServiceTracker();
                    }
                    Logger.Debug("End checking for experiment");
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Refreshes the license, then downgrades an expired Paid status to Free;
        /// RetrieveLicenseInformation makes the same check, so both run on every call.
        /// </summary>
        private void ValidateLicenseStatus()
        {
            // check if License Paid but expired, then get Free
            RetrieveLicenseInformation();
            if (LicenseInformationSingleton.Instance.LicenseStatus.LicenseType == Dalrotia.SoftwareUpdater.Core.Licensing.LicenseTypes.Paid &&
                LicenseInformationSingleton.Instance.LicenseStatus.ExpirationDate < DateTime.Now)
            {
                LicenseInformationSingleton.Instance.LicenseStatus.LicenseType = LicenseTypes.Free;
            }

        }

        #endregion

        #region Callback Events


        /// <summary>
        /// These are custom notifications that are going to the Username process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnGeneralMessage(object sender, GeneralMessageArg e)
        {
            // With a client the message goes out as JSON; without one, an UpdateFound message
            // starts a configuration download in the background.
            try
            {
                if (callbackChannel != null)
                {
                    string jsonResult = Helper.SerializeObject<GeneralMessageArg>(e);
                    callbackChannel.OnGeneralMessageNotificationToLayer(jsonResult);
                }
                else
                {
                    Logger.Info("OnGeneralMessage: Callback channel is null!");
                    if (e.Message == EMessage.UpdateFound)
                    {
                        //Download newest xml config
                        DownloadConfigFileAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed callback clears the channel so later messages are only logged until a
                // client registers again.
                if (callbackChannel != null)
                {
                    Logger.Info("OnGeneralMessage: set Callback channel to null! {0}", ex.ToString());
                    callbackChannel = null;
                }
            }
        }


        /// <summary>
        /// These are custom notifications that are going to the Username process
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnProductChanged(object sender, ProductEventArg e)
        {
            try
            {
                // Same forwarding rule as OnGeneralMessage, but without any fallback action when
                // no client is registered.
                if (callbackChannel != null)
                {
                    string jsonResult = Helper.SerializeObject<ProductEventArg>(e);
                    callbackChannel.OnProductChangeNotificationToLayer(jsonResult);
                }
                else
                {
                    Logger.Info("OnProductChanged: Callback channel is null!");
                }
            }
            catch (Exception ex)
            {
                if (callbackChannel != null)
                {
                    Logger.Info("OnProductChanged: set Callback channel to null! {0}", ex.ToString());
                    callbackChannel = null;
                }
            }
        }

        /// <summary>
        /// This closes the callback channel in case the client has closed its channel.
        /// </summary>
        /// <myparam name="sender"></param>
        /// <myparam name="e"></param>
        private void ChannelClosing(object sender, EventArgs e)
        {
            // Raised by WCF for a channel subscribed in RegisterCallback; later progress and
            // messages are dropped until a new registration.
            Logger.Info("Closing callback channel");
            callbackChannel = null;
        }

        /// <summary>
        /// Closes the callback channel in case the channel got faulted.
        /// </summary>
        /// <myparam name="sender"></param>
        /// <myparam name="e"></param>
        private void ChannelFaulted(object sender, EventArgs e)
        {
            // A faulted channel cannot carry callbacks, so it is dropped the same way as a closing
            // one.
            Logger.Info("Faulted callback channel");
            callbackChannel = null;
        }

        #endregion

        #region ToastNotification

        /// <summary>
        /// Creates a named auto reset event everyone has full access to
        /// </summary>
        /// <param name="eventName"></param>
        /// <returns></returns>
        private EventWaitHandle CreateEvent(string eventName)
        {
            // Grants the World SID full control, so the bridge started in the user session can
            // open and signal the event. createdNew is ignored: if an event with this name already
            // exists, it is opened instead.
            var eventSecurity = new EventWaitHandleSecurity();
            var accessRule = new EventWaitHandleAccessRule(
                new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                EventWaitHandleRights.FullControl,
                AccessControlType.Allow);
            eventSecurity.AddAccessRule(accessRule);

            bool createdNew;
            // AutoReset and not signaled at first: one Set releases exactly one wait, and the wait
            // below only returns after the bridge signals.
            return new EventWaitHandle(false, EventResetMode.AutoReset, eventName, out createdNew, eventSecurity);
        }

        /// <summary>
        /// Starts the toast notifications bridge in the user session if it is not running yet
        /// </summary>
        /// <returns>False if toast notifications are not supported or the bridge could not be started</returns>
        private bool RunToastNotificationsBridge()
        {
            if (!IsToastNotificationsSupported())
            {
                return false;
            }

            try
            {
                // Any running process with this name counts as the bridge, and then nothing is
                // started and true is returned.
                if (Process.GetProcessesByName("DalrotiaSoftwareUpdaterToastNotificationsBridge").Length == 0)
                {
                    string bridgeDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                    Logger.Info($"Starting {Path.Combine(bridgeDirectory, "DalrotiaSoftwareUpdaterToastNotificationsBridge.exe")}");

                    // Impersonation is requested only when the process is not interactive, which
                    // is how it runs as a service; the bridge is then started as the session user.
                    using (var impersonation = new DalrotiaUserImpersonation(!Environment.UserInteractive))
                    {
                        Logger.Info("Creating initializer and terminator event  ");
                        // Both events exist before the bridge process starts, so the bridge can
                        // open them as soon as it runs.
                        using (EventWaitHandle initializerEvent = CreateEvent(GlobalConstants.ToastNotificationsInitializer))
                        using (EventWaitHandle terminatorEvent = CreateEvent(GlobalConstants.ToastNotificationsTerminator))
                        {
                            impersonation.CreateProcessAsUser("DalrotiaSoftwareUpdaterToastNotificationsBridge.exe", bridgeDirectory);

                            Logger.Info("Waiting initializer event");
                            // A bridge that ends or hangs before signalling must not hold the bridge lock
                            // for ever; the caller then falls back to the launcher.
                            if (!initializerEvent.WaitOne(TimeSpan.FromSeconds(30)))
                            {
                                throw new TimeoutException("Initializer event not signaled");
                            }

                            Logger.Info("Initializer event signaled");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Toast notifications are supported from Windows 8 on
        /// </summary>
        /// <returns></returns>
        private bool IsToastNotificationsSupported()
        {
            try
            {
                // Major and minor are folded into one number: 6.2 gives 62 and passes, 6.1 gives
                // 61 and fails, and 10.0 gives 100 and passes.
                int osVersion = Environment.OSVersion.Version.Major * 10 + Environment.OSVersion.Version.Minor;
                if (osVersion >= 62)
                {
                    _imagePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\SwuIcon.ico";
                    _appId = "Dalrotia.Swu.Srv";
                    Logger.Info($"Toast Notification supported!. OS Version = {osVersion}, appId = {_appId}, imagePath= {_imagePath}");
                    return true;
                }

                Logger.Info("Toast Notification Not supported!. OS Version = " + osVersion);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Sends the message to the launcher in the background, unless a full screen application is active
        /// </summary>
        /// <param name="message"></param>
        private void SendLauncherMessageAsync(string message)
        {
            // Nothing is sent when IsSpotlightActivated is true; that mode uses
            // SendSpotlightMessageAsync instead.
            if (Helper.IsSpotlightActivated())
            {
                return;
            }

            try
            {
                // IsFullScreen runs on the calling thread and may start the bridge first. When it
                // returns false, including when the bridge cannot start, the message is still
                // sent.
                if (IsFullScreen() == false)
                {
                    Task.Factory.StartNew(() => SendLauncherMessage(message));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Checks if message can be sent to iris. this is due to support the 24h check, after install. The main check is done on iris site.
        /// </summary>
        /// <returns></returns>
        private bool CanSendMessageToConnect()
        {
            //quick action fails
            if (LicenseInformationSingleton.Instance.LicenseStatus?.AppId == null)
            {
                // Rules: a null AppId allows the message; an install older than 24 hours allows
                // it; otherwise only an AppId containing "swu" does. Example: installed 5 hours
                // ago with "swu" in AppId gives true, and with any other AppId gives false.
                Logger.Debug("swuLicenseStatus?.AppId is null, CanSendMessageToConnect returns true");
                return true;
            }

            // With no install date, only the AppId check below decides.
            var installDate = ProductInfo.InstallDate;
            //NO install Date can read!!
            if (installDate != null)
            {
                //diff > 24 hours
                if ((DateTime.Now - installDate.Value).TotalHours > 24)
                {
                    Logger.Debug($"OLD-Installation -> Installed Hours before: {(DateTime.Now - installDate.Value).TotalHours}" +
                                 $"swuLicenseStatus.AppId = {LicenseInformationSingleton.Instance.LicenseStatus.AppId}");
                    return true;
                }
                else
                {
                    Logger.Debug($"NEW-Installation -> Installed Hours before: {(DateTime.Now - installDate.Value).TotalHours}" +
                                 $"swuLicenseStatus.AppId = {LicenseInformationSingleton.Instance.LicenseStatus.AppId}");
                }
            }
            else
            {
                Logger.Debug($"NO install Date!! -> Installed Hours before: NO DATE!" +
                             $"swuLicenseStatus.AppId = {LicenseInformationSingleton.Instance.LicenseStatus.AppId}");
            }

            //... is free version, then can notify
            if(LicenseInformationSingleton.Instance.LicenseStatus.AppId.Contains("swu"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Send a message to the launcher  to show a notification to the user. The swuLauncher must be running..
        /// the launcher is just sending back the message to the user with connect.Spot.NotificationToUser
        /// </summary>
        /// <myparam name="message"></param>
        private void SendLauncherMessage(string message)
        {
            if (Helper.IsSpotlightActivated())
            {
                return;
            }

            // Set as soon as a launcher attempt has begun, so the catch does not send the same
            // message through the launcher a second time.
            bool emailAndMixpanelSent = false;
            lock (_bridgeLock)
            {
                // Launcher API calls are being shut down, so we use WCF API to UI
                try
                {
                    if (RunToastNotificationsBridge())
                    {
                        Logger.Info("Trying to send message to ToastNotificationBridge: " + message);
                        // The toast is tried first; only when the bridge reports failure does the
                        // launcher get the message.
                        if (!ShowToastNotification(message, LicenseInformationSingleton.Instance.LicenseStatus.LicenseType.ToString()))
                        {
                            Logger.Error("Failed to send message to ToastNotificationBridge. Fall back to launcher");
                            emailAndMixpanelSent = true;
                            TryToSendNotificationToLauncher(message);
                        }
                        else
                        {
                            // The timestamp is saved only when the toast was shown; the launcher
                            // path saves its own.
                            ProductSettings.Instance.SaveNotificationTimeStamp();
                        }

                        EventWaitHandle terminatorEvent;

                        // The terminator is signaled after every attempt once the bridge runs,
                        // whether the toast succeeded or not.
                        if (EventWaitHandle.TryOpenExisting(GlobalConstants.ToastNotificationsTerminator, out terminatorEvent))
                        {
                            Logger.Info("Signaling event ToastNotificationsTerminator to ToastNotificationBridge");
                            terminatorEvent.Set();
                        }
                    }
                    else
                    {
                        // Without a bridge, the launcher is the only path used.
                        emailAndMixpanelSent = true;
                        TryToSendNotificationToLauncher(message);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.Message);
                    try
                    {
                        if (!emailAndMixpanelSent)
                        {
                            TryToSendNotificationToLauncher(message);
                        }
                    }
                    catch (Exception ex2)
                    {
                        Logger.Error(ex2.Message);
                    }
                }
            }
        }


        private void TryToSendNotificationToLauncher(string message)
        {

            // The install-age and AppId rules of CanSendMessageToConnect can drop the message
            // silently.
            if (!CanSendMessageToConnect())
            {
                // just 24h after installation
                return;
            }

            var isRunning = false;

            //try to open the circelbeanHotKeyDataSender first.
            using (var locker = new MutexLocker("Global\\038E5EF6-2C1B-4FA1-B082-99E9BB4B85A1"))
            {
                // isRunning takes the HasHandle value of the locker on the named mutex, and the
                // locker is disposed right after reading it.
                isRunning = locker.HasHandle;
            }
            Logger.Debug("Sending allow: " + isRunning);

            //the launcher is running
            if (isRunning && !String.IsNullOrEmpty(message))
            {
                // Sends the SendNotification command with "60" and the text as arguments, and
                // records the timestamp only when this command was executed.
                var commandControler = new CommandControler();
                var commandSendNotification = new SendNotificationCommand();

                /* Check request to activate the launcher */
                commandControler.SetCommand((int)Parameters.SendNotification, commandSendNotification);

                //message can not be sent when the service is started no wait until the next service start..
                //or after the installatioon! so we store a timestamp in user.config, when it was sent. and dont allow a notification earlier than 24 hours..
                commandControler.Execute((int)Parameters.SendNotification, new object[]
                {
                    "60", message
                });

                ProductSettings.Instance.SaveNotificationTimeStamp();
            }
        }

        public bool IsFullScreen()
        {
            // Short-circuits: without a running bridge no remote query is made and the answer is
            // false.
            return RunToastNotificationsBridge() && IsFullScreenRemote();
        }

        private bool IsFullScreenRemote()
        {
            try
            {
                // An unsecured TCP call to a fixed local port; any failure counts as not full
                // screen.
                NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
                EndpointAddress epAdd = new EndpointAddress("net.tcp://localhost:42002/SoftwareUpdater/FullScreen");
                var chanFactory = new ChannelFactory<IFullscreen>(tcpBinding, epAdd);
                IFullscreen fsClient = null;
                try
                {
                    fsClient = chanFactory.CreateChannel();

                    var result = fsClient.IsActiveUserRunsFullScreen();

                    ((ICommunicationObject)fsClient).Close();
                    chanFactory.Close();

                    Logger.Debug("Fulllscreen is " + result);

                    return result;
                }
                catch (Exception ex)
                {
                    // On failure the channel and factory are aborted instead of closed, and the
                    // method falls through to return false.
                    Logger.Warn(ex.Message);
                    ((ICommunicationObject)fsClient)?.Abort();
                    chanFactory.Abort();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error sending message to toast notifications bridge: {0}", ex.ToString());
            }

            return false;
        }
        public bool ShowToastNotification(string message, string licenseType)
        {
            IToastNotifications toastNotifications = null;
            ChannelFactory<IToastNotifications> chanFactory = null;

            try
            {
                // The bridge's endpoint on its fixed local port; success needs the remote call to
                // return true and both closes to succeed.
                NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
                EndpointAddress epAdd = new EndpointAddress("net.tcp://localhost:42001/SoftwareUpdater/ToastNotifications");
                chanFactory = new ChannelFactory<IToastNotifications>(tcpBinding, epAdd);
                toastNotifications = chanFactory.CreateChannel();


                // A false reply aborts the channel and factory and returns false, which makes
                // SendLauncherMessage fall back to the launcher.
                if (!toastNotifications.ShowToastNotification(message, licenseType))
                {
                    Logger.Error("Failure to Show Toast Notification Message \"{0}\" ! ", message);
                    ((ICommunicationObject)toastNotifications)?.Abort();
                    chanFactory.Abort();
                    return false;
                }

                Logger.Info("Successfully Shown Toast Notification Message \"{0}\" ! ", message);
                ((ICommunicationObject)toastNotifications).Close();
                chanFactory.Close();

                // A tracking failure is only logged; the toast was already shown, so the result
                // stays true.
                try
                {
                    //Send event to mixpanel
                    //param> LicenseType LicenseType.ToString()
                    Tracker.Instance.SendEventAsync(EventType.ToastNotificationPopupShown, new Dictionary<string, object>
                    {
                        { "LicenseType", licenseType }
                    });
                }
                catch (Exception ex)
                {
                    if (ex.InnerException != null)
                    {
                        Logger.Error("Error sending message to mixpanel {0} ", ex.InnerException.ToString());
                    }

                    Logger.Error("Error sending message to mixpanel: {0}", ex.ToString());
                }

                return true;
            }
            catch (Exception ex)
            {
                ((ICommunicationObject)toastNotifications)?.Abort();
                chanFactory?.Abort();
                if (ex.InnerException != null)
                {
                    Logger.Error($"Error sending message to toast notifications bridge: {ex.InnerException.ToString()}");
                }

                Logger.Error($"Error sending message to toast notifications bridge: {ex.ToString()}");
            }

            return false;
        }

        #endregion

        #region Conditions

        private bool IsListedInOutdatedApps(string programName)
        {
            // Passes true where CallbackBackgroundScanEnd passes false, then compares ProgramName
            // without case, so "Foo" matches "FOO".
            var listOfApplications = executer.ListOfInstalledApplications(EApplicationTypes.Outdated, true);

            var outdatedApplications = listOfApplications.ToList();

            return outdatedApplications.Any(x => string.Compare(x.ProgramName, programName, true) == 0);
        }

        #endregion

        #region SWU <- Spotlight Interaction

        public void DecreaseUpdateableAppCounter()
        {
            // Stops at zero: 3 becomes 2, and 0 stays 0.
            long counter = Helper.GetUpdateableApplicationsCount();
            if (counter > 0)
                Helper.SetUpdateableApplicationsCount(--counter);
        }

        public void IncreaseUpdateableAppCounter()
        {
            // Only non-negative counts are raised: 4 becomes 5, and -1 stays -1.
            long counter = Helper.GetUpdateableApplicationsCount();
            if (counter >= 0)
                Helper.SetUpdateableApplicationsCount(++counter);
        }

        public long GetUpdateableApplicationsCount()
        {
            return Helper.GetUpdateableApplicationsCount();
        }

        public bool IsTrialPeriodExpired()
        {
            return Helper.IsTrialExpired();
        }

        public bool IsUpdateFeatureEnabled(string productName)
        {
            // Order: an expired trial gives false, then the counter is renewed, a zero count gives
            // false, a null product name gives true, and otherwise the product must be in the
            // outdated list.
            if (Helper.IsTrialExpired())
                return false;

            Helper.RenewAppCounter();
            if (Helper.GetUpdateableApplicationsCount() == 0)
                return false;

            return productName == null || IsListedInOutdatedApps(productName);
        }

        public String GetCurrentExperimentIdAndSetToServiceTracker()
        {
            try
            {
                // Takes the id of the first item in the cached reply, or the tracker's default id
                // when there is none.
                String experimentId = latestABBackendResponse?.Payload?.Data?.FirstOrDefault()?.Id ?? AARRREventTracker.DefaultExperimentId;
                Logger.Debug($"Data Inner: {latestABBackendResponse?.Payload?.Data?.FirstOrDefault()?.ToJson()}");
                Logger.Debug($"Data Inner Id: {latestABBackendResponse?.Payload?.Data?.FirstOrDefault()?.Id}");

                String type = latestABBackendResponse?.Payload?.Data?.FirstOrDefault()?.Type;
                // The tracker's experiment id is changed only for items of type "ab-tests"; other
                // types still return their id without touching the tracker.
                if (type == "ab-tests")
                {
                    Tracker.abExperimentId = experimentId;
                }
                return experimentId;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // On error the tracker is reset to the default id as well as returned.
                Tracker.abExperimentId = AARRREventTracker.DefaultExperimentId;
                return AARRREventTracker.DefaultExperimentId;
            }
        }

        public JsonObject RunABExperiment(string experimentId, string lang)
        {
            try
            {
                // Returns null without touching the cache when IsSpotlightActivated is true.
                if (Helper.IsSpotlightActivated())
                {
                    return null;
                }

                lock (_experimentMemoryFieldsChangeLock)
                {
                    // The backend is asked only when the key changes: ("e1","de") fetches,
                    // ("e1","de") again reuses the reply, and ("e1","en") fetches anew. A null
                    // reply is cached under its key too.
                    if (experimentId != latestABExperiment || lang != latestABLangId)
                    {
                        latestABBackendResponse = _acpHandler.RunABExperiment(experimentId, lang);
                        Logger.Debug($"Updated latestABBackendResponse.PayloadData: {latestABBackendResponse?.PayloadData}");
                        latestABExperiment = experimentId;
                        latestABLangId = lang;
                    }
                    Logger.Debug($"latestABBackendResponse.PayloadData: {latestABBackendResponse?.PayloadData}");
                    return latestABBackendResponse?.PayloadData;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        private void OrganizeProgramDataFolder()
        {
            // Runs at every start: the log folder is opened to everyone, the app data folder is
            // closed to users, and the configuration file is removed.
            FileSecurityExtension.SetFullAccessForEveryoneToFolder(ProductInfo.FullLogfilePathUI);
            FileSecurityExtension.MakeFolderUnaccessibleForUsers(ProductInfo.FullAppDataPath);
            FileSecurityExtension.RemoveFile(ProductInfo.FullSoftwareUpdaterConfigurationFilePath);
        }

        public void OnNewDiaryEntryAdded(object sender, String e)
        {
            // Wrapped as a NewDiaryStat message; with no client it is only logged, since the
            // fallback in OnGeneralMessage handles UpdateFound alone.
            GeneralMessageArg msg = new GeneralMessageArg { MessageType = EMessageType.NewDiaryStat, MessageObject = e };
            OnGeneralMessage(sender, msg);
        }

        public void SendAarrrEvent(String eventType, String featureName, IDictionary<string, Object> parameters)
        {
            // Dispatches on the exact, case-sensitive text; unknown types and a missing tracker
            // instance do nothing.
            if (eventType == "Heartbeat")
            {
                AARRREventTracker.GetInstance()?.Heartbeat();
                return;
            }

            if (eventType == "AppOpen")
            {
                AARRREventTracker.GetInstance()?.AppOpen(featureName);
                return;
            }

            if (eventType == "FeatureUsed")
            {
                AARRREventTracker.GetInstance()?.FeatureUsed(featureName, parameters);
                return;
            }
        }
        public bool IsSpotlightEnabled()
        {
            return Helper.IsSpotlightActivated();
        }

        public bool IsDriverUpdaterIntegrated()
        {
            return Helper.IsDriverUpdaterIntegrated();
        }

        /// <summary>
        /// Write InstallLocation Value for Registry
        /// Path : HKEY_LOCAL_MACHINE\SOFTWARE\Dalrotia\SoftwareUpdater
        /// </summary>
        public static void WriteInstallLocationToRegistry()
        {
            var appkeyName = "InstallLocation";
            var appkeyValue = ProductInfo.InstallationPath;

            try
            {
                // On a 64-bit OS the path names Wow6432Node directly, unlike
                // RefreshBundleInformationInRegistry, which uses the 32-bit view.
                string wow64Path = Environment.Is64BitOperatingSystem ? @"\Wow6432Node" : string.Empty;
                string keyPath =
                    $@"SOFTWARE{wow64Path}\Dalrotia\SoftwareUpdater";

                // Opens the key writable and creates it when missing, so this value is written
                // even on a first start.
                var regkey = Registry.LocalMachine.OpenSubKey(keyPath, true);
                if (regkey == null)
                {
                    regkey = Registry.LocalMachine.CreateSubKey(keyPath, true);
                }

                using (regkey)
                {
                    regkey.SetValue(appkeyName, appkeyValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, " InstallLocation Reg Value Write Error");
            }
        }
        #endregion
    }
}
