/*
 * Runs scans and updates for the integrated UI, either through the wrapped executor or through
 * mocked results when the mocked setting is on. Scan and Update each push a snapshot of the last
 * scan results onto the stash and mark the current operation before they start, so
 * GetLastScanResults called in the meantime returns that snapshot. Real jobs start asynchronously
 * on the executor, and the calling thread blocks on a wait handle until the job callback reports a
 * terminal state. Failures are caught and returned as Failed results that carry the exception
 * message.
 */
using System;
using System.Linq;
using System.Threading;
using Dalrotia.SoftwareUpdater.Core;
using Dalrotia.SoftwareUpdater.Inspector.Collectors;
using Dalrotia.SoftwareUpdater.Core.Interfaces;
using Dalrotia.SoftwareUpdater.Core.Licensing;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer.MockedResults;
using Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.DataContracts;
using Dalrotia.SoftwareUpdater.Core.Products;
using Dalrotia.SoftwareUpdater.Core.Utils;

namespace Dalrotia.SoftwareUpdater.ServiceLibrary.Spotlight.IntegratedUi.BusinessLayer
{
    public class SoftwareUpdaterBusinessLayer : ISoftwareUpdaterBusinessLayer
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public event EventHandler<DateTimeOffset> LastUpdateAttemptTimeStampChanged;

        private readonly ISwuExecutor executor;
        /// <summary>
        /// Snapshot of the last scan results, taken just before a scan or update starts, read while
        /// that operation runs and cleared when it ends.
        /// </summary>
        private readonly IStash<ScanResult> scanResultStash;
        /// <summary>
        /// Any value other than Operation.None makes GetLastScanResults answer from the stash
        /// instead of the executor.
        /// </summary>
        private readonly ICurrentOperation currentOperation;

        private readonly IMockedSettings mockedSettings;
        

        private readonly IMockedResultProvider mockedResultProvider;

        public SoftwareUpdaterBusinessLayer(ISwuExecutor swuExecutor)
            : this(swuExecutor, new ScanResultStash(), new CurrentOperation(), new MockedSettings(), new MockedResultProvider())
        {
        }

        public SoftwareUpdaterBusinessLayer(ISwuExecutor swuExecutor, IStash<ScanResult> stash, ICurrentOperation operation, IMockedSettings mockedSettings, IMockedResultProvider mockedResultProvider)
        {
            this.executor = swuExecutor;
            // Timestamp changes raised by the executor are raised again by this class with the
            // executor's sender, so subscribers here receive them too.
            this.executor.LastUpdateAttemptTimeStampChanged += OnLastUpdateAttemptTimeStampChanged;
            this.scanResultStash = stash;
            this.currentOperation = operation;
            this.mockedSettings = mockedSettings;
            this.mockedResultProvider = mockedResultProvider;
        }

        /// <summary>
        /// Lists the installed applications and converts each one into a typed product keyed by its
        /// Id. Any exception, including one from conversion or adding, becomes a Failed result
        /// stamped with the current UTC time instead of propagating.
        /// </summary>
        public ScanResult GetLastScanResults()
        {
            // While a scan or update runs, the executor is not queried, and the snapshot pushed
            // when that operation started is returned instead.
            if (currentOperation.Operation != Operation.None)
            {
                return scanResultStash.Peek();
            }

            ScanResult result = new ScanResult();

            try
            {
                if (mockedSettings.IsScanAndUpdateMocked())
                {
                    return mockedResultProvider.GetLastScanResult();
                }

                var products = executor.ListOfInstalledApplications(Core.Enums.EApplicationTypes.Applications, false).ToList();

                foreach (var product in products)
                {
                    var typedProduct = ProductConverter.Convert(product);
                    result.FoundProducts.Add(typedProduct.Id, typedProduct);
                }

                // An empty product list gives a null FinishedTimeStamp, so it reads as never
                // scanned instead of taking the collector's time.
                result.FinishedTimeStamp = products.Any() ? GetLastScanFinishedTimeStamp() : null;

            }
            catch (Exception e)
            {
                Logger?.Error(e);

                result.StateCode = ResultStateCode.Failed;
                result.Error = new ErrorInfo
                {
                    Message = e.Message
                };
                result.FinishedTimeStamp = DateTimeOffset.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Blocks the caller until the scan job reaches a terminal state, forwarding only rising
        /// percentages to progress. If the job succeeded, it then reads the installed applications
        /// into the result.
        /// </summary>
        public ScanResult Scan(IProgress<int> progress)
        {
            // The snapshot is taken before SetScanning. In the reverse order, GetLastScanResults
            // would see a running operation and only Peek the stash instead of reading fresh
            // results.
            scanResultStash.Push(GetLastScanResults());
            currentOperation.SetScanning();

            ScanResult scanResult = new ScanResult();

            try
            {
                // Returning here still runs the finally block but skips the FinishedTimeStamp
                // assignment after it, so the mocked result keeps whatever timestamp the provider
                // set.
                if (mockedSettings.IsScanAndUpdateMocked())
                {
                    return mockedResultProvider.GetScanResult(mockedSettings);
                }
                // These locals are shared between this thread and the job callback: the highest
                // percentage reported so far and whether a terminal state has been seen.
                int lastReportedProgressLevel = 0;
                bool hasOperationFinished = false;
                var progressLock = new object();
                using (var scanFinishedEvent = new ManualResetEvent(false))
                {
                    Logger?.Info($"New WCF API Scan is starting...");
                    var token = executor.ScanListOfApplicationsAsync("#Scan#",
                        (jobProgress) =>
                       {
                           try
                           {
                               if (jobProgress == null || jobProgress.CurrentCount == -1)
                                   return;

                               var jobState = (Core.Enums.EJobState) jobProgress.StateValue;
                               // The lock makes the compare-and-update of
                               // lastReportedProgressLevel and the finished flag atomic across
                               // callback invocations.
                               lock (progressLock)
                               {
                                   if (!jobState.IsJobReadyToFinish())
                                   {
                                       // Only strictly higher percentages are forwarded: a
                                       // sequence of 10, 8, 10, 25 reports 10 and 25. Nothing is
                                       // reported once a terminal state has been seen.
                                       if (jobProgress.ProgressPercentage > lastReportedProgressLevel &&
                                           !hasOperationFinished)
                                       {
                                           Logger?.Info($"New WCF API Scan Progress={jobProgress.ProgressPercentage}");
                                           lastReportedProgressLevel = jobProgress.ProgressPercentage;
                                           progress.Report(jobProgress.ProgressPercentage);
                                       }

                                       return;
                                   }

                                   Logger?.Info($"New WCF API Scan Finished={jobState}");
                                   hasOperationFinished = true;
                               }

                               scanResult.StateCode = jobState.ConvertToResultStateCode();

                               if (scanResult.StateCode == ResultStateCode.Failed)
                               {
                                   scanResult.Error = new ErrorInfo()
                                   {
                                       Code = jobProgress.StateValue,
                                       Message = $"{jobProgress.ErrorId}-{jobProgress.ErrorMessage}"
                                   };
                               }

                               scanFinishedEvent.Set();
                           }
                           catch (Exception e)
                           {
                               Logger?.Error(e);
                           }
                       }, true, -1, LicenseInformationSingleton.Instance.LicenseStatus, "#PluginScan#", true);

                    // The executor must return the same id that was passed as newId and must
                    // accept StartJob. Otherwise the thrown exception is caught below, and the
                    // scan returns Failed.
                    if (token == "#PluginScan#" && executor.StartJob(token))
                    {
                        try
                        {
                            Logger?.Info($"New WCF API Scan waiting to set event...");
                            // Waits without a timeout, so this returns only after the callback
                            // sets the event on a terminal state. An exception here is logged, and
                            // the state recorded so far is kept.
                            scanFinishedEvent.WaitOne();
                            Logger?.Info($"New WCF API Scan event set...");
                        }
                        catch (Exception e)
                        {
                            Logger?.Error(e);
                        }
                    }
                    else
                    {
                        Logger?.Info($"New WCF API Scan cannot be started...");
                        throw new Exception("Scan cannot be started");
                    }
                }

                // Products are collected only for a successful scan, and the inspector's
                // scanIsRunning object is locked while the list is read.
                if (scanResult.StateCode == ResultStateCode.Successful)
                {
                    lock (executor.Inspector.scanIsRunning)
                    {
                        foreach (var product in executor.ListOfInstalledApplications(Core.Enums.EApplicationTypes.Applications, false).ToList())
                        {
                            var typedProduct = ProductConverter.Convert(product);
                            scanResult.FoundProducts.Add(typedProduct.Id, typedProduct);
                        }
                    }
                }
            }

            catch (Exception e)
            {
                Logger?.Error(e, "WCF Scan Exception ");

                scanResult.StateCode = ResultStateCode.Failed;
                scanResult.Error = new ErrorInfo()
                {
                    Message = e.Message
                };
            }
            finally
            {
                // Runs on every exit path, including the mocked early return, so the operation is
                // reset and the snapshot is dropped each time.
                currentOperation.Reset();
                scanResultStash.Clear();
            }

            // Taken from the storage collector's last scan time even for a failed scan, and null
            // when that time is DateTime.MinValue.
            scanResult.FinishedTimeStamp = GetLastScanFinishedTimeStamp();

            return scanResult;
        }

        /// <summary>
        /// Finds the outdated product that matches the identifier, starts a silent
        /// download-and-install job and blocks until its callback reports a terminal state. The
        /// result carries the identifier, state, error and whether a restart is needed.
        /// </summary>
        public UpdateResult Update(ProductIdentifier productIdentifier)
        {
            scanResultStash.Push(GetLastScanResults());
            currentOperation.SetUpdating();

            UpdateResult updateResult = new UpdateResult
            {
                Product = productIdentifier
            };

            try
            {
                // In mocked mode, the attempt timestamp is stored and announced before the result
                // is produced. Only a Successful result marks the product as updated in the mocked
                // scan data.
                if (mockedSettings.IsScanAndUpdateMocked())
                {
                    UpdateLastUpdateAttemptTimeStamp();

                    var mockedUpdateResult = mockedResultProvider.GetUpdateResult(productIdentifier, mockedSettings);

                    if (mockedUpdateResult.StateCode == ResultStateCode.Successful)
                    {
                        mockedResultProvider.MarkApplicationAsUpdatedInScanResult(productIdentifier);
                    }

                    return mockedUpdateResult;
                }

                using (var jobEvent = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    // Product is searched from the service (that's why time-consuming method is called, but then Update method is like 1 second...)
                    var product =
                        executor.ListOfInstalledApplications(Core.Enums.EApplicationTypes.Outdated, true)
                            .FirstOrDefault(p => p.UniqueId == productIdentifier.Id);

                    // A missing product is thrown and caught below, so the caller receives a
                    // Failed result with this message.
                    if (product == null)
                    {
                        throw new Exception("Outdated product cannot be found");
                    }

                    var token = executor.DownloadProductAndInstallAsync(null, (jobProgress) =>
                    {
                        var jobState = (Core.Enums.EJobState) jobProgress.StateValue;
                        if (!jobState.IsJobReadyToFinish()) return;


                        updateResult.StateCode = jobState.ConvertToResultStateCode();

                        if (updateResult.StateCode == ResultStateCode.Failed)
                        {
                            updateResult.Error = new ErrorInfo()
                            {
                                Code = jobProgress.StateValue,
                                Message = $"{jobProgress.ErrorId}-{jobProgress.ErrorMessage}"
                            };
                        }

                        updateResult.RestartRequired = executor.LastUpdateRebootRequired;

                        jobEvent.Set();
                    }, product, null, true, true, -1, true);

                    // A null token or a refused StartJob becomes a Failed result through the catch
                    // below.
                    if (token != null && executor.StartJob(token))
                    {
                        jobEvent.WaitOne();
                    }
                    else
                    {
                        throw new Exception("Update cannot be started");
                    }
                }
            }
            catch (Exception e)
            {
                Logger?.Error(e);

                updateResult.StateCode = ResultStateCode.Failed;
                updateResult.Error = new ErrorInfo()
                {
                    Message = e.Message
                };
            }
            finally
            {
                currentOperation.Reset();
                scanResultStash.Clear();
            }

            // Set for real and failed updates, but not on the mocked return path, which leaves the
            // method before this line.
            updateResult.FinishedTimeStamp = DateTimeOffset.UtcNow;
            return updateResult;
        }

        public DateTimeOffset? GetLastUpdateAttemptTimeStamp()
        {
           return Helper.GetSwuLastUpdateAttemptTime();
        }

        /// <summary>
        /// Reads the last scan time kept by the storage-backed product collector. DateTime.MinValue
        /// stands for no recorded scan and maps to null, and other values convert implicitly to
        /// DateTimeOffset.
        /// </summary>
        private DateTimeOffset? GetLastScanFinishedTimeStamp()
        {
            var prodCollector = ProductCollectorFactory.GetCollector(null,
                Core.Enums.EProductCollectorTypes.StorageV1ProductCollector);

            return prodCollector.ScanInfo.LastScanTime == DateTime.MinValue ? default(DateTimeOffset?) : prodCollector.ScanInfo.LastScanTime;
        }

        /// <summary>
        /// Persists the current UTC time through the Helper, where GetLastUpdateAttemptTimeStamp
        /// reads it back, then raises the event with this instance as sender.
        /// </summary>
        private void UpdateLastUpdateAttemptTimeStamp()
        {
            var lastUpdateAttemptTimeStamp = DateTimeOffset.UtcNow;

            Helper.SetSwuLastUpdateAttemptTime(lastUpdateAttemptTimeStamp);
            OnLastUpdateAttemptTimeStampChanged(this, lastUpdateAttemptTimeStamp);
        }

        private void OnLastUpdateAttemptTimeStampChanged(object sender, DateTimeOffset timeStamp)
        {
            LastUpdateAttemptTimeStampChanged?.Invoke(sender, timeStamp);
        }
    }
}
