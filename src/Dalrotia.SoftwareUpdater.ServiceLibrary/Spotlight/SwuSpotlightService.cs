/*
 * Exposes scan and update operations to a duplex WCF client and bridges them to the shared
 * Executer singleton. Scan either reuses the executer's last application lists or starts a
 * "#PluginScan#" job, relays its progress percentages to the client callback, and blocks until a
 * final state or a timeout. It then returns the updateable products as a JSON list of issue
 * details. Resolve starts a download-and-install job for one of those products and blocks until it
 * reaches a final state. Both operations serialize on one static lock and share a static flag: a
 * completed Resolve forces the next Scan to rescan.
 */
using Dalrotia.SoftwareUpdater.BusinessLayerExecuter;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Core.Base;
using Dalrotia.SoftwareUpdater.Core.Enums;
using Dalrotia.SoftwareUpdater.Core.Extensions;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;
using Dalrotia.Spotlight.Common.Interface.Issues;
using Dalrotia.Spotlight.Common.Interface.Issues.Details;
using NLog;
using ServiceStack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight
{
    /// <summary>
    /// PerCall gives every request a fresh instance, so the constructor captures the callback
    /// channel of that request's own client.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
    public class SwuSpotlightService : ISwuSpotlightService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly Executer executer;
        private static readonly Object LockObject = new Object();
        /// <summary>
        /// Taken from the current OperationContext, so construction only works inside a duplex
        /// service call.
        /// </summary>
        private ISoftwareUpdaterSpotlightClient pluginCallback;
        /// <summary>
        /// Static, so it is shared by all per-call instances: Resolve sets it and Scan clears it
        /// when a new scan job starts.
        /// </summary>
        public static Boolean _lastOperationResolve = false;

        public SwuSpotlightService()
        {

            executer = Executer.Instance;
            pluginCallback = OperationContext.Current.GetCallbackChannel<ISoftwareUpdaterSpotlightClient>();
        }

        public string Scan(Boolean newScan)
        {

            var problems = new List<Product>();
            var result = new List<OutdatedSoftwareUpdaterIssueDetail>();
            bool lockWasTaken = false;
            try
            {
                // Waits up to 3 seconds for the other operation. lockWasTaken records whether the
                // lock was actually acquired, so the finally block releases it only in that case.
                Monitor.TryEnter(LockObject, 3000, ref lockWasTaken);
                var scanRequired = true;
                // Reuse is allowed only when the caller does not demand a new scan and no update
                // has run since the last scan; otherwise the cached list could still contain a
                // product that was already updated.
                if (!newScan && !_lastOperationResolve)
                {
                    lock (executer.Inspector.scanIsRunning)
                    {
                        // An empty scanned list means no scan has produced data yet, so
                        // scanRequired stays true.
                        if (executer.ListOfInstalledApplications(EApplicationTypes.ScannedApplication).Any())
                        {
                            problems = executer.ListOfInstalledApplications(EApplicationTypes.UpdateableApplication).ToList();
                            scanRequired = false;
                        }
                    }
                }

                if (scanRequired)
                {
                    var scanSuccessful = false;
                    var scanFinishedEvent = new ManualResetEvent(false);
                    var scanOperationToken = executer.ScanListOfApplicationsAsync("#Scan#", jobProgress =>
                    {
                        try
                        {
                            // Progress reports with a CurrentCount of -1 are skipped entirely and
                            // neither finish the wait nor reach the client.
                            if (jobProgress == null) return;
                            if (jobProgress.CurrentCount != -1)
                            {
                                var jobState = (EJobState)jobProgress.StateValue;

                                // Any final state releases the waiting thread, but only Done marks
                                // the scan as successful. For example, Failed sets the event while
                                // the result list stays empty.
                                if (IsJobReadyToFinish(jobState))
                                {
                                    if (jobState == EJobState.Done)
                                    {
                                        scanSuccessful = true;
                                    }
                                    scanFinishedEvent.Set();
                                }
                                else
                                {
                                    try
                                    {
                                        // Client notification errors are swallowed so that a
                                        // disconnected client cannot stop progress handling for
                                        // the job.
                                        pluginCallback.NotifyClient(jobProgress.ProgressPercentage);
                                    }
                                    catch
                                    {
                                        // Ignored
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger?.Error(ex);
                        }
                    },
                      true, -1, LicenseInformationSingleton.Instance.LicenseStatus, "#PluginScan#");
                    // The job is started only when the executer returns the same token that was
                    // passed in as the job name.
                    if (scanOperationToken == "#PluginScan#" && executer.StartJob(scanOperationToken))
                    {
                        try
                        {
                            _lastOperationResolve = false;
                            // Waits at most 180000 ms (3 minutes). On timeout, scanSuccessful
                            // stays false and the method returns an empty list rather than
                            // failing.
                            scanFinishedEvent.WaitOne(180000);
                        }
                        catch (Exception ex)
                        {
                            Logger?.Error(ex);
                        }
                    }
                    else
                    {
                        // Caught by the outer handler below, so the caller still receives a JSON
                        // list (an empty one) instead of a fault.
                        throw new Exception("Scan cannot be started");
                    }
                    if (scanSuccessful)
                    {
                        // Reads the lists under the same lock that the executer's inspector uses,
                        // so the read does not overlap a running scan.
                        lock (executer.Inspector.scanIsRunning)
                        {
                            problems = executer.ListOfInstalledApplications(EApplicationTypes.UpdateableApplication).ToList();
                        }
                    }
                }

            }
            catch (Exception e)
            {
                Logger?.Error(e);
            }
            finally
            {
                if (lockWasTaken)
                {
                    Monitor.Exit(LockObject);
                }
            }

            // Runs after the lock has been released. problems is empty here whenever the scan
            // failed, timed out or threw.
            foreach (var product in problems)
            {
                // The icon string is written back onto the product object and is also passed into
                // the issue detail.
                product.DisplayIcon = BinaryFileManager.GetApplicationIconString(product.ProductIcon, true);
                OutdatedSoftwareUpdaterIssueDetail outdatedSoftwareUpdaterIssueDetail = new OutdatedSoftwareUpdaterIssueDetail(product.UniqueId, State.Detected, product.DisplayName, product.DisplayIcon, product.DisplayVersion, product.NewVersion);
                result.Add(outdatedSoftwareUpdaterIssueDetail);
            }


            return result.ToJson();
        }

        /// <summary>
        /// Blocks without a timeout until the job for the matching product reports a final state.
        /// Any exception, including "product not found" or a job that cannot start, yields Failed.
        /// </summary>
        public ResolveResult Resolve(OutdatedSoftwareUpdaterIssueDetail item)
        {

            bool lockWasTaken = false;
            EJobState result = EJobState.Start;
            try
            {
                Monitor.TryEnter(LockObject, 3000, ref lockWasTaken);
                string downloadOperationToken = null;
                var jobEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
                // Matches by UniqueId against the Id that a previous Scan put into the issue
                // detail, and stops after the first match that starts.
                foreach (var product in executer.ListOfInstalledApplications(EApplicationTypes.UpdateableApplication, true))
                {
                    if (product.UniqueId == item.Id)
                    {
                        downloadOperationToken = executer.DownloadProductAndInstallAsync(null, jobProgress =>
                    {
                        // Mirrors IsJobReadyToFinish. For example, Downloaded is ignored, while
                        // Done or Failed is stored in result and wakes the waiting thread.
                        switch ((EJobState)jobProgress.StateValue)
                        {
                            case EJobState.Start:
                            case EJobState.Downloading:
                            case EJobState.Downloaded:
                                break;
                            default:
                                result = (EJobState)jobProgress.StateValue;
                                jobEvent.Set();
                                break;
                        }

                    }, product);

                        if (downloadOperationToken != null && executer.StartJob(downloadOperationToken))
                        {
                            // Wait until done
                            _lastOperationResolve = true;
                            jobEvent.WaitOne();
                            break;
                        }
                        else
                        {
                            throw new Exception("Update cannot be started");
                        }

                    }
                }
                if (downloadOperationToken == null)
                {
                    //We did not find the product we want to update
                    throw new Exception("Outdated product cannot be found");
                }
            }
            catch (Exception e)
            {
                Logger?.Error(e);
                result = EJobState.Failed;
            }
            finally
            {
                if (lockWasTaken)
                {
                    Monitor.Exit(LockObject);
                }
            }

            // The reboot flag is read from the executer after the job, whatever the outcome.
            return new ResolveResult((int)result, executer.rebootRequired);
        }
        /// <summary>
        /// Start, Downloading and Downloaded are intermediate; every other state counts as final.
        /// </summary>
        private static Boolean IsJobReadyToFinish(EJobState state)
        {
            switch (state)
            {
                case EJobState.Start:
                case EJobState.Downloading:
                case EJobState.Downloaded:
                    return false;

                default:
                    return true;
            }
        }
    }
}
